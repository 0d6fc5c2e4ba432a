/*
 * Contracts for certificate handling: trusting, rejecting or removing a certificate, with CanTrust
 * and CanReject reporting whether each is allowed. Others build an X509Certificate2 from any
 * object, and expose trust lists, reject lists and a stored collection as untyped IList.
 */
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public interface ICertificateTrustAndReject
    {
        void Trust(X509Certificate2 certificate);
        void Reject(X509Certificate2 certificate);
        bool Remove(X509Certificate2 certificate);
        bool CanTrust { get; }
        bool CanReject { get; }
    }

    public interface ICertificateX509Factory
    {
        X509Certificate2 MakeICertificate(object obj);
    }

    public interface ICertificatesLists
    {
        IList TrustList { get; }
        IList RejectList { get; }
    }

    public interface IX509CertsStorage
    {
        IList StoredCollection { get; set; }
        string StoragePath { get; }
        bool CanWrite { get; }
    }
}
