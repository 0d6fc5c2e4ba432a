/*
 * Sets up mutual TLS for incoming gateway connections. The constructor picks the server
 * certificate: the one passed in, or else the only matching certificate in the gateway's personal
 * store. It wires a client validator over the machine's peer stores, with an untrusted-certificate
 * action chosen by autoTrust. MakeGWAuthenticator wraps each stream in an authenticator whose
 * action runs the server handshake and turns the client certificate into the connection's
 * identity.
 */
using CertStoreManager;
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using TunnelTuple = System.Tuple<System.IO.Stream, Studio.Gateway.Identity.GuestIdentity>;

namespace Studio.Gateway.Authentication
{
    public class SSLAuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly long m_ID;
        private readonly RemoteClientCertificateValidator m_validator;
        private readonly X509Certificate2 m_gatewayCert;

        private readonly CertificateTrustAndRejectFactory m_peerManagerFactory;
        private readonly CertificateTrustAndRejectFactory m_serverManagerFactory;

        public SSLAuthenticatorFactory(long ID, bool autoTrust = false, X509Certificate2 gatewatCert = null)
        {
            m_ID = ID;
            m_peerManagerFactory = new PeerTrustAndRejected();
            m_serverManagerFactory = new ServerTrustAndRejected();
            var serverManager = m_serverManagerFactory.Make();

            IUntrustedAction action;
            if (autoTrust)
            {
                // A separate PeerTrustAndRejected for the action, binding the same LocalMachine
                // peer stores the validator reads.
                action = new AutoTrustAction(new PeerTrustAndRejected(), m_ID);
            }
            else
            {
                action = new RejectUntrustedAction(m_ID);
            }

            m_validator = new RemoteClientCertificateValidator(m_peerManagerFactory, action);

            if (gatewatCert == null)
            {
                // Reading TrustList throws if the personal store holds more than one matching
                // certificate. None at all ends here with PrivateKeyException.
                if (serverManager.TrustList.Count < 1)
                {
                    throw new PrivateKeyException("There is no private key configured for this machine");
                }
                else
                {
                    m_gatewayCert = (X509Certificate2)serverManager.TrustList[0];
                }
            }
            else
            {
                m_gatewayCert = gatewatCert;
            }
        }

        public ADOServer.IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            Func<Stream, TunnelTuple> action = (actionStream) =>
            {
                SslStream secureStream = null;
                Identity.X509Identity identity = null;
                try
                {
                    // With leaveInnerStreamOpen false, disposing the secure stream also closes the
                    // raw stream.
                    secureStream = new SslStream(actionStream, false, new RemoteCertificateValidationCallback(m_validator.ValidateCert), null);
                    // true requires a client certificate, so m_validator runs during this call,
                    // even with a null certificate when the client sends none. false skips
                    // revocation checking.
                    secureStream.AuthenticateAsServer(m_gatewayCert, true, false);

                    // Reached only after the handshake succeeds, so the identity wraps the
                    // certificate the validator accepted.
                    identity = new Identity.X509Identity(secureStream.RemoteCertificate);
                }
                catch(Exception e)
                {
                    throw e;
                }

                return new TunnelTuple(secureStream, identity);
            };

            return new ADOServer.Authenticator(stream, m_ID, action);
        }
    }
}
