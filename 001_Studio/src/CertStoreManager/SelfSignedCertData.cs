/*
 * Immutable holder for the validity window and distinguished name of a self-signed certificate,
 * all three of which SelfSignedCertificateInfoFactory reads. Nothing checks that the start date
 * precedes the expiry date or that the name is non-null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public class SelfSignedCertData
    {
        readonly DateTimeOffset m_start_date;
        readonly X500DistinguishedName m_dn;
        readonly DateTimeOffset m_expiry_date;

        public SelfSignedCertData(DateTimeOffset start_date, X500DistinguishedName dn, DateTimeOffset expiry_date)
        {
            m_start_date = start_date;
            m_dn = dn;
            m_expiry_date = expiry_date;
        }

        public DateTimeOffset Expiry_date
        {
            get {
                return m_expiry_date; 
            }
        }
        public X500DistinguishedName Dn
        {
            get { return m_dn; }
        }
        public DateTimeOffset Start_date
        {
            get { return m_start_date; }
        }
    }
}
