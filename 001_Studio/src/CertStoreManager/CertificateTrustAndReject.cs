/*
 * Keeps a trusted and a rejected certificate list on two storage objects and moves certificates
 * between them. Each operation reads both lists from storage, changes them in memory and assigns
 * both back, trusted storage first, so the storages apply the change. Trusting first runs the
 * injected check. The trusted list is capped: reading more than the cap throws, and trusting at or
 * above it clears both lists first. Every instance made by one factory shares that factory's
 * storage objects.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    /// <summary>
    /// CertificatTrustAndReject is the "facade"/"entry point" class to modify the collections.
    /// After modifiying the lists, IXX Certs On Storage for the Certiificates are changed automatically
    /// </summary>
    public class CertificateTrustAndReject : ICertificateTrustAndReject, ICertificatesLists
    {
        protected readonly IX509CertsStorage m_trustedStorage;
        protected readonly IX509CertsStorage m_rejectedStorage;
        /// <summary>
        /// Cap on trusted certificates. Trust treats reaching it as a reset, so a cap of 1 makes
        /// each trust replace the previous certificate.
        /// </summary>
        private readonly int m_maxNumberOfTrustedCerts;
        /// <summary>
        /// Runs in Trust before either list changes, so a check that throws leaves both storages
        /// untouched.
        /// </summary>
        private readonly Action<X509Certificate2> m_CheckCertificate;
        
        public CertificateTrustAndReject(IX509CertsStorage trustedStorage, IX509CertsStorage rejectedStorage, Action<X509Certificate2> CheckCertificate, int maxNumberOfTrustedCerts)
        {
            m_trustedStorage = trustedStorage;
            m_rejectedStorage = rejectedStorage;
            m_maxNumberOfTrustedCerts = maxNumberOfTrustedCerts;
            m_CheckCertificate = CheckCertificate;
        }

        public IList TrustList { 
            get {
                // Fails when the storage already holds more certificates than the cap, e.g. two
                // matching certificates with a cap of 1.
                if (m_trustedStorage.StoredCollection.Count > m_maxNumberOfTrustedCerts)
                {
                    throw new Exception("Unexpected number of Certificates found in Store.");
                }
                return m_trustedStorage.StoredCollection;
            } 
        }
        public IList RejectList
        {
            get { return m_rejectedStorage.StoredCollection; }
        }

        public string X509RejectedStoreName
        {
            get { return m_rejectedStorage.StoragePath; }
        }
        public string X509TrustedStoreName
        {
            get { return m_trustedStorage.StoragePath; }
        }
        /// <summary>
        /// Trust and Reject each write both lists back, so each needs both storages writable.
        /// </summary>
        public bool CanTrust
        {
            get
            {
                return m_rejectedStorage.CanWrite && m_trustedStorage.CanWrite;
            }
        }
        /// <summary>
        /// Same condition as CanTrust, for the same reason.
        /// </summary>
        public bool CanReject
        {
            get
            {
                return m_rejectedStorage.CanWrite && m_trustedStorage.CanWrite;
            }
        }

        public void Trust(X509Certificate2 certificate)
        {
            // Reading TrustList here throws if the storage already exceeds the cap, before
            // anything is checked or changed.
            var trust = TrustList;
            var reject = RejectList;

            m_CheckCertificate(certificate);

            // TrustList is read from storage again here. Example with a cap of 1 and one stored
            // certificate: 1 >= 1, so both lists are emptied, and the storage ends with only the
            // new certificate.
            if (TrustList.Count >= m_maxNumberOfTrustedCerts)
            {
                trust.Clear();
                reject.Clear();
            }

            AddOrRemove(trust, reject, certificate);

            // Assigning the lists back is what makes a store-backed storage apply the change: its
            // setter adds missing certificates and removes the rest.
            m_trustedStorage.StoredCollection = trust;
            m_rejectedStorage.StoredCollection = reject;
        }

        public void Reject(X509Certificate2 certificate)
        {
            var trust = TrustList;
            var reject = RejectList;

            // Rejecting runs no check and ignores the cap. The certificate is dropped from the
            // trusted list if it is there.
            AddOrRemove(reject, trust, certificate);

            m_trustedStorage.StoredCollection = trust;
            m_rejectedStorage.StoredCollection = reject;
        }

        /// <summary>
        /// Adds the certificate to the first list and removes it from the second, which moves it
        /// between trusted and rejected.
        /// </summary>
        private static void AddOrRemove(IList toBeAdded, IList toBeRemoved, X509Certificate certificate)
        {
            if (toBeAdded == null)
            {
                throw new NullReferenceException();
            }
            if (toBeRemoved == null)
            {
                throw new NullReferenceException();
            }
            if (certificate == null)
            {
                throw new ArgumentNullException();
            }

            // Add does not look for an existing entry. A store-backed storage's setter adds only
            // certificates it does not already hold.
            toBeAdded.Add(certificate);
            if (toBeRemoved.Contains(certificate))
            {
                toBeRemoved.Remove(certificate);
            }
        }

        /// <summary>
        /// Drops the certificate from whichever lists hold it and writes both back. A certificate
        /// in neither list still rewrites both lists and returns true.
        /// </summary>
        public bool Remove(X509Certificate2 toRemove)
        {
            if (toRemove == null)
            {
                throw new ArgumentNullException();
            }

            var trust = TrustList;
            var reject = RejectList;

            if (trust.Contains(toRemove))
            {
                trust.Remove(toRemove);
            }
            if (reject.Contains(toRemove))
            {
                reject.Remove(toRemove);
            }

            m_trustedStorage.StoredCollection = trust;
            m_rejectedStorage.StoredCollection = reject;

            return true;
        }

        /// <summary>
        /// Empties both lists and writes them back, so a store-backed storage removes every
        /// certificate its filter shows.
        /// </summary>
        private void Clear()
        {
            var trust = TrustList;
            var reject = RejectList;
            reject.Clear();
            trust.Clear();

            m_trustedStorage.StoredCollection = trust;
            m_rejectedStorage.StoredCollection = reject;
        }

    }
}
