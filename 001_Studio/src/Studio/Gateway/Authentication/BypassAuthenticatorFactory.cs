/*
 * Builds authenticators that accept any client without a handshake. The stream passes through
 * unchanged and the guest is always Unidentified, so SingleConnectionAuthorization never finds a
 * matching identity and never rejects it.
 */
using System;
using System.IO;
using Studio.Gateway.Identity;
using Studio.ADOServer;

namespace Studio.Gateway.Authentication
{
    public class BypassAuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly long m_ID;
        public BypassAuthenticatorFactory(long ID)
        {
            m_ID = ID;
        }

        public IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }
            Func<Stream, Tuple<Stream, GuestIdentity>> bypassWrapper = (actionStream) =>
                    new Tuple<Stream, GuestIdentity>(actionStream, new Unidentified());
            return new Authenticator(stream, m_ID, bypassWrapper);
        }
    }
}
