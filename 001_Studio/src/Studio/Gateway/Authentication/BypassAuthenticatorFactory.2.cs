/*
 * Builds authenticators that skip authentication. The stream passes through unchanged, and every
 * connection gets an Unidentified identity rather than one derived from a certificate.
 */
using Studio.Gateway.Identity;
using System;
using System.IO;

using TunnelTuple = System.Tuple<System.IO.Stream, Studio.Gateway.Identity.GuestIdentity>;

namespace Studio.Gateway.Authentication
{
    public class BypassAuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly long m_ID;

        public BypassAuthenticatorFactory(long ID)
        {
            m_ID = ID;
        }

        public ADOServer.IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            // Runs only when the authenticator invokes it, and returns the same stream object it
            // receives.
            Func<Stream, TunnelTuple> action = (actionStream) => {
                return new TunnelTuple(actionStream, new Unidentified());
            };

            return new ADOServer.Authenticator(stream, m_ID, action);
        }
    }
}
