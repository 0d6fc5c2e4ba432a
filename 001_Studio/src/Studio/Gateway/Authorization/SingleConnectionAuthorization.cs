/*
 * Rejects a guest whose identity is already in use by a client connected from a different host,
 * while allowing reconnects from the same host. Unidentified guests never equal any client's
 * identity, so they are always accepted.
 */
using Studio.Gateway.Identity;
using Studio.ADOServer;
using System;

namespace Studio.Gateway.Authorization
{
    public class SingleConnectionAuthorization: IAuthorization
    {
        private readonly InfoTcpClient[] m_clients;
        private readonly string m_remoteEndpoint;

        public SingleConnectionAuthorization(InfoTcpClient[] clients, string remoteEndpoint)
        {
            if (clients==null||remoteEndpoint==null)
            {
                throw new ArgumentNullException();
            }

            m_clients = clients;
            m_remoteEndpoint = remoteEndpoint;
        }
        public bool IsAuthorized(GuestIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }


            foreach (var client in m_clients)
            {
                if (client.guestID.Equals(identity)
                    && ( client.RemoteEndPoint.Split(':')[0] != m_remoteEndpoint))
                {
                    return false;
                }
            }

            //Accept connection
            return true;
        }
    }
}
