/*
 * Configures the gateway's own certificate manager. The trusted side is the machine's personal
 * store, narrowed to certificates named after this machine's gateway. The rejected side is an
 * empty in-memory list. Every trusted certificate must carry a private key, and a cap of 1 makes
 * trusting a new certificate replace the old one.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public sealed class ServerTrustAndRejected : CertificateTrustAndRejectFactory
    {
        public static String ServerCanonicalName
        {
            get { return Environment.MachineName + " Studio Database Gateway"; }
        }

        /// <summary>
        /// Compares the simple name by ordinal, case-sensitive equality. For example, on machine
        /// HOST only "HOST Studio Database Gateway" matches.
        /// </summary>
        public static Func<X509Certificate2, bool> m_filerFunc = (cert) => {
            if(cert.GetNameInfo(X509NameType.SimpleName, false).Equals(ServerCanonicalName))
            {
                return true;
            }

            return false;
        };

        public static Action<X509Certificate2> m_CheckPrivateKey = (certificate) => {
            if (!certificate.HasPrivateKey)
            {
                throw new Exception("Certificate does not contain a private key.");
            }
        };

        public ServerTrustAndRejected() : base(new X509CertsStore(new X509Store(StoreName.My, StoreLocation.LocalMachine), m_filerFunc),
                                  new X509DummyCertsStore(new X509Certificate2Collection()),
                                  m_CheckPrivateKey,
                                  1)
        { }
    }
}
