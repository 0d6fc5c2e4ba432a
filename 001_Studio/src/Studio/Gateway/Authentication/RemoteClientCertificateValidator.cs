/*
 * TLS callback that decides whether a client certificate is accepted. A missing certificate, one
 * on the reject list, or any SSL policy error is refused even if the certificate is also trusted;
 * a trusted one is accepted; anything else goes to the configured untrusted action.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class RemoteClientCertificateValidator
    {
        private readonly CertStoreManager.CertificateTrustAndRejectFactory m_clientManagerFactory;
        private readonly IUntrustedAction m_actionNotTrusted;

        public RemoteClientCertificateValidator(CertStoreManager.CertificateTrustAndRejectFactory clientManagerFactory, IUntrustedAction actionNotTrusted)
        {
            if (clientManagerFactory == null)
            {
                throw new ArgumentNullException();
            }
            m_clientManagerFactory = clientManagerFactory;

            if (actionNotTrusted == null)
            {
                throw new ArgumentNullException();
            }

            m_actionNotTrusted = actionNotTrusted;
        }

        public bool ValidateCert(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // The reject and trust lists are read from the store on every handshake, so store
            // changes take effect for the next client.
            var rejectList = m_clientManagerFactory.Make().RejectList;
            var trustList = m_clientManagerFactory.Make().TrustList;

            // Mono's TLS server checks a client chain against no root store at all, so it always
            // reports RemoteCertificateChainErrors: the chain is built again against the
            // machine's trusted roots, as the handshake does under Windows.
            if (certificate != null && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                var machineChain = new X509Chain(true);
                machineChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (machineChain.Build(new X509Certificate2(certificate)))
                    sslPolicyErrors = SslPolicyErrors.None;
            }

            if (certificate == null ||
                rejectList.Contains(certificate) ||
                sslPolicyErrors != SslPolicyErrors.None)
            {
               
                return false;
            }

            if (trustList.Contains(certificate))
            {
                return true;
            }
            
            // Wrapped in X509Certificate2 because the untrusted actions and the trust lists work
            // with that type.
            return m_actionNotTrusted.IfUntrustedDo(new X509Certificate2(certificate));
        }

    }
}
