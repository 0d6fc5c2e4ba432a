using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public class SelfSignedCertificateInfoFactory : ICertificateX509Factory
    {
        public X509Certificate2 MakeICertificate(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (!typeof(SelfSignedCertData).IsInstanceOfType(obj))
            {
                throw new InvalidCastException();
            }

            var data = (SelfSignedCertData)obj;

            var rsa = RSA.Create(4096);
            var req = new CertificateRequest(data.Dn, rsa, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

            var p12 = new X509Certificate2(req.CreateSelfSigned(data.Start_date, data.Expiry_date).Export(X509ContentType.Pfx), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            return p12;
        }
    }
}
