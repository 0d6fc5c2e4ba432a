/*
 * Lets an identity through unless a listed client with the same identity is connected from a
 * different host. Each client's endpoint is cut at the first colon, e.g. "gw1:51234" gives "gw1",
 * and compared with the configured value. No matching clients means authorized. A null identity is
 * never authorized.
 */
using System;
using Studio.ADOServer;
using Studio.Gateway.Identity;

namespace Studio.Gateway.Authorization
{
    public class SingleConnectionAuthorization : IAuthorization
    {
        private readonly InfoTcpClient[] m_clients;
        private readonly string m_remoteEndpoint;

        public SingleConnectionAuthorization(InfoTcpClient[] clients, string remoteEndpoint)
        {
            if (clients == null || remoteEndpoint == null)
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

            foreach (var infoTcp in m_clients)
            {
                if (infoTcp.guestID.Equals(identity) &&
                    infoTcp.RemoteEndPoint.Split(':')[0] != m_remoteEndpoint)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
