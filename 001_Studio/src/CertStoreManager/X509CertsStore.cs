/*
 * Presents a system certificate store, narrowed by a filter, as a list that can be read and
 * replaced wholesale. Reading opens the store, copies matching certificates into a fresh
 * collection and closes it. Assigning first adds each missing certificate, then removes each
 * stored matching certificate absent from the new list, so certificates the filter hides are never
 * removed. Under Mono the setter also copies an added certificate's private key into a key
 * container named by MonoKeyContainer. Failures in either direction are rethrown with a fixed
 * prefix and the original message.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertStoreManager
{
    internal class X509CertsStore : IX509CertsStorage
    {
        readonly X509Store m_x509Store;
        /// <summary>
        /// Decides which certificates of the store this object sees and may add. The
        /// single-argument constructor accepts every certificate.
        /// </summary>
        readonly Func<X509Certificate2, bool> m_filterFunc;

        public X509CertsStore(X509Store x509Store, Func<X509Certificate2, bool> filterFunc)
        {
            if (x509Store == null || filterFunc == null)
            {
                throw new ArgumentNullException();
            }

            m_x509Store = x509Store;
            m_filterFunc = filterFunc;
        } 

        public X509CertsStore(X509Store x509Store)
        {
            m_x509Store = x509Store;
            m_filterFunc = (cert) => true;
        }

        public string X509StoreName
        {
            get
            {
                return m_x509Store.Name;
            }
        }

        /// <summary>
        /// The collection of filtered Certificates.
        /// </summary>
        public IList StoredCollection
        {
            get {
                IList x509Coll;

                try
                {
                    // Each read builds a new collection, so callers can change it freely. Changes
                    // reach the store only through the setter.
                    x509Coll = new X509Certificate2Collection();
                    // OpenExistingOnly makes reading a store that does not exist fail rather than
                    // create it.
                    m_x509Store.Open(OpenFlags.OpenExistingOnly);

                    foreach (var cert in m_x509Store.Certificates)
                    {
                        if (m_filterFunc(cert))
                        {
                            x509Coll.Add(cert);
                        }
                    }

                    m_x509Store.Close();
                } 
                catch(Exception e)
                {
                    throw new Exception("Windows Certificate Store: " + e.Message);
                }

                return x509Coll;
            }
            set {
                try
                {
                    //ADD CERTIFICATES IF NOT IN STORE.
                    foreach (X509Certificate2 cert in value)
                    {
                        // StoredCollection is read again for each certificate, reopening the store
                        // each time. A certificate already present is skipped, so a duplicate in
                        // value is added only once.
                        if (!StoredCollection.Contains(cert))
                        {
                            m_x509Store.Open(OpenFlags.ReadWrite);

                            // The filter check comes after the store is opened. A certificate
                            // outside the filter aborts the whole assignment, and certificates
                            // added earlier in the loop stay.
                            if (!m_filterFunc(cert))
                            {
                                throw new Exception("Cannot add a certificate that doesn't match the specification.");
                            }
                            m_x509Store.Add(cert);
                            m_x509Store.Close();
                            // Mono's store keeps only the certificate and looks for its private key
                            // in the key container MonoKeyContainer names, so it is persisted there.
                            var container = MonoKeyContainer(cert);
                            // container is null outside Mono, so this step runs only under Mono
                            // and only for certificates that have a private key.
                            if (cert.HasPrivateKey && container != null)
                            {
                                // The container goes into the machine key store when the store is
                                // LocalMachine, and into the user's otherwise.
                                var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = m_x509Store.Location == StoreLocation.LocalMachine ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags });
                                // Exporting the private parameters needs an exportable key.
                                // CertificateInfoFactory and SelfSignedCertificateInfoFactory both
                                // load keys as exportable.
                                key.ImportParameters(cert.GetRSAPrivateKey().ExportParameters(true));
                                // Keeps the key in the container after this provider object is
                                // gone.
                                key.PersistKeyInCsp = true;
                            }
                        }
                    }

                    //DELETE ALL CERTIFICATES NOT IN SPECIFIED COLLECTION.
                    foreach (X509Certificate2 storedCert in StoredCollection)
                    {
                        // Removal runs only after all additions. For example, assigning an empty
                        // list deletes every certificate the filter shows.
                        if (!value.Contains(storedCert))
                        {
                            // Mono opens a store read-only unless ReadWrite is asked for.
                            m_x509Store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
                            m_x509Store.Remove(storedCert);
                            m_x509Store.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including the filter mismatch above, surfaces as a plain
                    // Exception carrying only the original message. Store changes made before the
                    // failure are kept.
                    throw new Exception("Windows Certificate Store: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Under Mono, the hex of the certificate's hash as Mono's own certificate class makes it;
        /// null elsewhere.
        /// </summary>
        internal static string MonoKeyContainer(X509Certificate2 cert)
        {
            Type monoCertificate = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            // Hex formatting example: hash bytes 0A FF become "0A-FF" from BitConverter, then
            // "0AFF" once the dashes are removed.
            return monoCertificate == null ? null : BitConverter.ToString((byte[])monoCertificate.GetProperty("Hash").GetValue(Activator.CreateInstance(monoCertificate, cert.RawData))).Replace("-", "");
        }

        public string StoragePath
        {
            get
            {
                // Example: the TrustedPeople store at LocalMachine gives
                // Cert:\LocalMachine\TrustedPeople.
                return (m_x509Store.Location == StoreLocation.LocalMachine ? "Cert:\\LocalMachine\\" : "Cert:\\CurrentUser\\") + m_x509Store.Name;
            }
        }

        /// <summary>
        /// Check if store is write accessible.
        /// </summary>
        public bool CanWrite {
            get
            {
                // Any exception from opening for writing counts as not writable. Close runs either
                // way.
                bool accessible = true;
                try
                {
                    m_x509Store.Open(OpenFlags.ReadWrite);
                }
                catch (Exception)
                {
                    accessible = false;
                }
                finally
                {
                    m_x509Store.Close();
                }
                return accessible;
            }
        }
    }
}
