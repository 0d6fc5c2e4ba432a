/*
 * Holds the two storages, the trust check and the cap needed to build a CertificateTrustAndReject,
 * and subclasses choose them. Make checks these parts and returns a new manager on each call. All
 * managers from one factory share the same storage objects. PeerTrustAndRejected binds the
 * TrustedPeople and Disallowed system stores with no check and no practical cap.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public abstract class CertificateTrustAndRejectFactory
    {
        protected readonly IX509CertsStorage m_trustedStorage;
        protected readonly IX509CertsStorage m_rejectedStorage;
        protected readonly Action<X509Certificate2> m_checkCertificate;
        private readonly int m_maxNumberOfTrustedCerts;

        public CertificateTrustAndRejectFactory(IX509CertsStorage trustedStorage, IX509CertsStorage rejectedStorage, Action<X509Certificate2> checkCertificate, int maxNumberOfTrustedCerts)
        {
            m_trustedStorage = trustedStorage;
            m_rejectedStorage = rejectedStorage;
            m_checkCertificate = checkCertificate;
            m_maxNumberOfTrustedCerts = maxNumberOfTrustedCerts;
        }

        /// <summary>
        /// Null parts fail here rather than on first use of the manager. The cap is not validated.
        /// </summary>
        public CertificateTrustAndReject Make()
        {
            if (m_rejectedStorage == null)
            {
                throw new NullReferenceException();
            }
            if (m_trustedStorage == null)
            {
                throw new NullReferenceException();
            }
            if (m_checkCertificate == null)
            {
                throw new NullReferenceException();
            }

            return new CertificateTrustAndReject(m_trustedStorage, m_rejectedStorage, m_checkCertificate, m_maxNumberOfTrustedCerts);
        }
    }

    public sealed class PeerTrustAndRejected : CertificateTrustAndRejectFactory
    {
        /// <summary>
        /// Both stores accept every certificate. With int.MaxValue, Trust's clear-at-cap path is
        /// not reached in practice. The empty check lets even a null certificate through to
        /// AddOrRemove's ArgumentNullException.
        /// </summary>
        public PeerTrustAndRejected(StoreLocation storeLocation = StoreLocation.LocalMachine) :   base
                                                                                                    (new X509CertsStore(new X509Store(StoreName.TrustedPeople, storeLocation)),
                                                                                                     new X509CertsStore(new X509Store(StoreName.Disallowed, storeLocation)),
                                                                                                     (X509Certificate2 certificate) => { },
                                                                                                     int.MaxValue)
        { }
    }
}
