/*
 * Picks the authenticator factory for the configured authentication type once, at construction,
 * and forwards each stream to it. ByPass performs no TLS and ignores the certificate. Both mTLS
 * types run a TLS handshake that requires a client certificate, and only mTLSAutoTrust trusts an
 * unknown client certificate instead of refusing it.
 */
using System;
using System.IO;

namespace Studio.Gateway.Authentication
{
    public class AuthenticatorFactory : IAuthenticatorFactory
    {
        public readonly IAuthenticatorFactory m_authenticatorFactory;
        public AuthenticatorFactory(long ID, AuthenticationType authenticationType, System.Security.Cryptography.X509Certificates.X509Certificate2 gwCertificate)
        {
            switch (authenticationType)
            {
                case AuthenticationType.ByPass:
                    m_authenticatorFactory = new BypassAuthenticatorFactory(ID);
                    break;

                case AuthenticationType.mTLS:
                    m_authenticatorFactory = new SSLAuthenticatorFactory(ID, false, gwCertificate);
                    break;

                case AuthenticationType.mTLSAutoTrust:
                    m_authenticatorFactory = new SSLAuthenticatorFactory(ID, true, gwCertificate);
                    break;

                default:
                    // Any other type fails here, so every AuthenticatorFactory that exists has an
                    // inner factory.
                    throw new Exception("Authentication type not supported.");
            }
        }

        public ADOServer.IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            return m_authenticatorFactory.MakeGWAuthenticator(stream);
        }
    }
}
