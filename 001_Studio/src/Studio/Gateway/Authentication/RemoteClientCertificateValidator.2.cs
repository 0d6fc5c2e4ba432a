/*
 * Decides whether a client certificate presented during a TLS handshake is accepted. It refuses a
 * missing certificate, one in the peer rejected list, and one whose policy errors remain after an
 * optional chain rebuild. It accepts one in the peer trusted list and hands any other to the
 * injected untrusted action, whose answer decides.
 */
using CertStoreManager;
using System;
using System.Collections;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class RemoteClientCertificateValidator
    {
        private readonly CertificateTrustAndRejectFactory m_clientManagerFactory;
        private readonly IUntrustedAction m_actionNotTrusted;

        public RemoteClientCertificateValidator(CertificateTrustAndRejectFactory clientManagerFactory, IUntrustedAction actionNotTrusted)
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

        public bool ValidateCert(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Both lists are read from the stores on every call, so changes made elsewhere apply
            // from the next handshake.
            IList reject = m_clientManagerFactory.Make().RejectList;
            IList trusted = m_clientManagerFactory.Make().TrustList;

            // Mono's TLS server checks a client chain against no root store and always reports chain errors:
            // the chain is built again against the machine's trusted roots.
            if (certificate != null && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                X509Chain machineChain = new X509Chain(true);
                machineChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (machineChain.Build(new X509Certificate2(certificate)))
                    sslPolicyErrors = SslPolicyErrors.None;
            }

            // The rejected list is checked before the trusted one, so a certificate in both is
            // refused.
            if ( certificate == null || reject.Contains(certificate) || sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }
            else
            {
                return trusted.Contains(certificate) || m_actionNotTrusted.IfUntrustedDo(new X509Certificate2(certificate));
            }
        }
    }
}
