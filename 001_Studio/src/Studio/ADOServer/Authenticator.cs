/*
 * Wraps a client stream and a supplied authentication function. Before Authenticate runs, the
 * identity is an Unidentified placeholder. A successful call replaces both the stream and the
 * identity with what the function returns. Any failure comes out as an
 * AuthenticationFailedException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Studio.Gateway.Identity;

namespace Studio.ADOServer
{
    public class Authenticator : IAuthenticator, IRemoteUserIdentity
    {
        Stream m_stream;
        readonly Func<Stream, Tuple<Stream, GuestIdentity>> m_authenticate;
        GuestIdentity m_guestID;
        readonly long m_ID;
        /// <summary>
        /// Shows the Unidentified placeholder until Authenticate succeeds.
        /// </summary>
        public GuestIdentity RemoteUserIdentity => m_guestID;

        public Authenticator(Stream stream, long ID, Func<Stream, Tuple<Stream, GuestIdentity>> authenticate)
        {
            // The stream is checked before any field is set, but the function is checked only
            // after the stream and identity are assigned.
            if (stream == null)
                throw new ArgumentNullException();

            m_stream = stream;
            m_guestID = new Unidentified();
            if (authenticate == null)
                throw new ArgumentNullException();
            m_authenticate = authenticate;
            m_ID = ID;
        }

        public Stream GetStream()
        {
            return m_stream;
        }

        public void Authenticate()
        {
            try {
                var fromAuthenticate = m_authenticate(m_stream);
                // The returned stream takes the place of the original, so GetStream must be called
                // after Authenticate to read from it.
                m_stream = fromAuthenticate.Item1;
                m_guestID = fromAuthenticate.Item2;
            }
            catch (Exception ex)
            {
                // Only the message is kept. A failure leaves the stream and identity as they were.
                throw new AuthenticationFailedException(ex.Message);
            }
        }
    }
}
