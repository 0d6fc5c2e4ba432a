/*
 * Builds mutual TLS authenticators for incoming client streams. The constructor fixes the server
 * certificate and a validator that checks clients against the local machine peer store, with
 * auto-trust or rejection for unknown certificates. Each authenticator gets a wrapper that runs
 * the server handshake on its stream and returns the TLS stream with the client's certificate
 * identity.
 */
using Studio.ADOServer;
using Studio.Gateway.Identity;
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class SSLAuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly long m_ID;
        private readonly RemoteClientCertificateValidator m_validator;
        private readonly X509Certificate2 m_gatewayCert;

        private readonly CertStoreManager.CertificateTrustAndRejectFactory m_peerManagerFactory;
        private readonly CertStoreManager.CertificateTrustAndRejectFactory m_serverManagerFactory;

        /// <summary>
        /// Throws PrivateKeyException when no certificate is passed and the server store's trust
        /// list is empty.
        /// </summary>
        public SSLAuthenticatorFactory(long ID, bool autoTrust = false, X509Certificate2 gatewatCert = null)
        {
            m_ID = ID;
            
            m_peerManagerFactory= new CertStoreManager.PeerTrustAndRejected(StoreLocation.LocalMachine);
            m_serverManagerFactory= new CertStoreManager.ServerTrustAndRejected();
            var serverManager = m_serverManagerFactory.Make();


            IUntrustedAction actionNotTrusted;
            if (autoTrust)
            {
                actionNotTrusted = new AutoTrustAction(new CertStoreManager.PeerTrustAndRejected(StoreLocation.LocalMachine), ID);
            }
            else
            {
                actionNotTrusted = new RejectUntrustedAction(ID);
            }
            m_validator = new RemoteClientCertificateValidator(m_peerManagerFactory, actionNotTrusted);

            //We will use the first installed server certificate if there is none passed to the factory constructor
            if (gatewatCert == null)
            {
                if (serverManager.TrustList.Count >= 1)
                {
                    // The first entry in the server store's trust list becomes the gateway
                    // certificate.
                    m_gatewayCert = (X509Certificate2)serverManager.TrustList[0];
                }
                else
                {
                    throw new PrivateKeyException("There is no private key configured for this machine");
                }
            }
            else
            {
                m_gatewayCert = gatewatCert;
            }
        }  
        
        
        public IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            Func<Stream, Tuple<Stream, GuestIdentity>> SSLWrapper = (actionStream) =>
            {
                SslStream sslStream = null;
                X509Identity guestId = null;
                try
                {
                    sslStream = new SslStream(actionStream, false, new RemoteCertificateValidationCallback(m_validator.ValidateCert), null);
                     // Requires a client certificate and skips revocation checks;
                     // m_validator.ValidateCert decides whether the certificate is accepted, and a
                     // refusal makes this call throw.
                     sslStream.AuthenticateAsServer(m_gatewayCert, clientCertificateRequired: true, checkCertificateRevocation: false);
                    guestId = new X509Identity(sslStream.RemoteCertificate);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The TLS stream replaces the raw stream, so later reads and writes go through the
                // encrypted channel.
                return new Tuple<Stream, GuestIdentity>(sslStream, guestId);
            };

            return new Authenticator(stream, m_ID, SSLWrapper);
        }
    }
}
