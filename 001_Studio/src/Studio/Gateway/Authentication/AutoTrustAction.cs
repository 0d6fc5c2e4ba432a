/*
 * Action for an untrusted client certificate that adds it to the peer trust list.
 */
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer;

using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class AutoTrustAction: IUntrustedAction
    {
        private readonly CertStoreManager.CertificateTrustAndRejectFactory m_clientManagerFactory;

        private readonly long m_ID;

        public AutoTrustAction(CertStoreManager.CertificateTrustAndRejectFactory clientManagerFactory, long ID)
        {
            if (clientManagerFactory == null)
            {
                throw new ArgumentNullException();
            }

            m_clientManagerFactory = clientManagerFactory;
            m_ID = ID;
        }

        /// <summary>
        /// A failed Trust call is logged, not thrown; the result is whether the certificate is in
        /// the trust list afterwards, so a failed add returns false.
        /// </summary>
        public bool IfUntrustedDo(X509Certificate2 certificate)
        {
            var clientManager = m_clientManagerFactory.Make();

            try
            {
                clientManager.Trust(certificate);
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.error, m_ID, 0, ex.Message);
            }
            return clientManager.TrustList.Contains(certificate);
        }
    }
}
