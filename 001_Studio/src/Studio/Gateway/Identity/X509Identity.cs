/*
 * Identifies a guest by the hash string of its client certificate; ToString shows the thumbprint
 * and subject for logs.
 */
using System.Security.Cryptography.X509Certificates;
using System;

namespace Studio.Gateway.Identity
{ 
    public class X509Identity : GuestIdentity
    {
        private readonly X509Certificate m_certificate;
        /// <summary>
        /// A null certificate throws at once, so UniqueID and ToString can use it without checks.
        /// </summary>
        public X509Identity(X509Certificate certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException();
            }

            m_certificate = certificate;
        }
        public override string UniqueID { get { return m_certificate.GetCertHashString(); } }
        public override string ToString()
        {
            X509Certificate2 x509cert = new X509Certificate2(m_certificate);
            return "X509 Certificate ThumbPrint: ["+x509cert.Thumbprint+"] Subject:"+ x509cert.Subject;
        }
    }
}
