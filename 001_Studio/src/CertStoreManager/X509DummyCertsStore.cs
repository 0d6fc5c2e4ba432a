/*
 * Keeps a certificate list in memory instead of in a store. The getter hands out the held list
 * itself, so edits show before any assignment, and assignment replaces it. It reports no storage
 * path and always counts as writable.
 */
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public class X509DummyCertsStore : IX509CertsStorage
    {
        private IList m_privateList;
        public X509DummyCertsStore(IList coll)
        {
             m_privateList = coll;
        }

        public IList StoredCollection
        {
            get
            {
                return m_privateList;
            }
            set
            {
                m_privateList = value;
            }
        }

        public string StoragePath
        {
            get { return ""; }
        }

        public bool CanWrite
        {
            get { return true; }
        }
    }
}
