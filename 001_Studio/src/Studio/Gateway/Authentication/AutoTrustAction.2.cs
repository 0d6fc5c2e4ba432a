/*
 * Handles a client certificate found in neither peer list by trusting it in the machine's peer
 * stores. A failed trust is logged rather than thrown. The answer is read back from the trusted
 * store, so the certificate is accepted only if it actually reached that store.
 */
using CertStoreManager;
using Studio.ADOServer;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public class AutoTrustAction : IUntrustedAction
    {
        private readonly CertificateTrustAndRejectFactory m_clientManagerFactory;
        private readonly long m_ID;

        public AutoTrustAction(CertificateTrustAndRejectFactory clientManagerFactory, long ID)
        {
            if (clientManagerFactory == null)
            {
                throw new ArgumentNullException();
            }
            m_clientManagerFactory = clientManagerFactory;
            m_ID = ID;
        }

        public bool IfUntrustedDo(X509Certificate2 certificate)
        {
            // A new manager on each call, so the trust list below is read from the store at this
            // moment.
            var clientManager = m_clientManagerFactory.Make();
            try
            {
                clientManager.Trust(certificate);
            }
            catch(Exception e)
            {
                Logger.Log(ADOServer.Miscellaneous.LogType.error, m_ID, 0, e.Message);
            }

            return clientManager.TrustList.Contains((X509Certificate2)certificate);
        }
    }
}
