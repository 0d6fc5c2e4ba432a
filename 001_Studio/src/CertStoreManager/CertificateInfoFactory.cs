/*
 * Loads a certificate from a file with its private key kept exportable. The argument must be a
 * FileSystemInfo, and its full path is opened with an empty password.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    public class CertificateInfoFactory : ICertificateX509Factory
    {
        public X509Certificate2 MakeICertificate(object file)
        {
            if (typeof(FileSystemInfo).IsInstanceOfType(file))
            {
                return new X509Certificate2(((FileSystemInfo)file).FullName, String.Empty, X509KeyStorageFlags.Exportable);
            }
            else
            {
                // Any other argument type reaches this throw, and so does null, because
                // IsInstanceOfType(null) is false.
                throw new InvalidCastException();
            }
        }
    }
}
