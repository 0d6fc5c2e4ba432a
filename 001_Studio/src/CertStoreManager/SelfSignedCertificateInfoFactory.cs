/*
 * Builds a new self-signed RSA certificate from a SelfSignedCertData and returns it together with
 * its private key. The key pair and certificate are made with BouncyCastle, packed into an
 * in-memory PKCS#12 and loaded back into an X509Certificate2, so the result carries its key the
 * way a loaded .pfx would.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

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

            // CertificateRequest is not supported under Mono: BouncyCastle builds the same
            // self-signed RSA 4096 / SHA-512 certificate and its PKCS#12.
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 4096));
            var rsa = keyGenerator.GenerateKeyPair();
            // The .NET name's DER bytes are parsed into a BouncyCastle name, so the attribute
            // order and encoding are kept.
            var dn = X509Name.GetInstance(Asn1Object.FromByteArray(data.Dn.RawData));
            var certGenerator = new X509V3CertificateGenerator();
            // The serial is the current UTC tick count, so certificates made in different ticks
            // get different serials.
            certGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            // Issuer equals subject and the certificate is signed with its own private key, which
            // makes it self-signed.
            certGenerator.SetIssuerDN(dn);
            certGenerator.SetSubjectDN(dn);
            certGenerator.SetNotBefore(data.Start_date.UtcDateTime);
            certGenerator.SetNotAfter(data.Expiry_date.UtcDateTime);
            certGenerator.SetPublicKey(rsa.Public);
            var pfx = new Pkcs12StoreBuilder().Build();
            // Signs with SHA-512 and stores the certificate under the alias "key" together with
            // its private key, so both come back on load.
            pfx.SetKeyEntry("key", new AsymmetricKeyEntry(rsa.Private), new[] { new X509CertificateEntry(certGenerator.Generate(new Asn1SignatureFactory("SHA512WITHRSA", rsa.Private, random))) });
            var export = new System.IO.MemoryStream();
            pfx.Save(export, new char[0], random);

            // Puts the key in the machine key store, keeps it after this object is released and
            // leaves it exportable, so X509CertsStore's setter can later copy it into a key
            // container. The password given here must match the one the PKCS#12 was saved with.
            return new X509Certificate2(export.ToArray(), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
    }
}
