/*
 * Chooses the authenticator factory for the configured authentication type and hands each incoming
 * stream to it. ByPass accepts clients without checks, mTLS rejects unknown client certificates,
 * and mTLSAutoTrust adds them to the trust list; any other type throws in the constructor.
 */
using Studio.ADOServer;
using Studio.Gateway.Identity;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class AuthenticatorFactory: IAuthenticatorFactory
    {
        public readonly IAuthenticatorFactory m_authenticatorFactory;
        public AuthenticatorFactory(long ID, AuthenticationType authenticationType, X509Certificate2 gwCertificate)
        {

            switch (authenticationType)
            {
                case AuthenticationType.ByPass:
                    m_authenticatorFactory = new BypassAuthenticatorFactory(ID);
                    break;
                case AuthenticationType.mTLS:
                    m_authenticatorFactory = new SSLAuthenticatorFactory(ID, gatewatCert:gwCertificate);
                    break;
                case AuthenticationType.mTLSAutoTrust:
                    m_authenticatorFactory = new SSLAuthenticatorFactory(ID,autoTrust:true, gatewatCert: gwCertificate);
                    break;
                default:
                    throw new Exception("Authentication type not supported.");
            }
        }
        /// <summary>
        /// The null check happens here, before the call is passed to the chosen factory.
        /// </summary>
        public IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            return m_authenticatorFactory.MakeGWAuthenticator(stream);


        }
    }
}
