// TLS client-certificate mode: two more listeners started as MainFrm_Load does with enableTLS:1,
// one of them with AutoTrust:1, beside the fixture's plain one. The server certificate (when the
// machine has none) comes from CertStoreManager's factory; each client's self-signed certificate
// is a trusted root, so its chain holds; all are taken out of the stores at the end.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CertStoreManager;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Studio.ADOServer;
using Xunit;

namespace Gateway.Tests
{
    public sealed class TlsFixture : IDisposable
    {
        /// <summary>
        /// These two ports sit beside the fixture's: one for a client-certificate listener and one
        /// for a listener that also has AutoTrust.
        /// </summary>
        public readonly int Port = GatewayFixture.Port + 11, AutoTrustPort = GatewayFixture.Port + 12;
        /// <summary>
        /// Each test gets a certificate of its own, so trusting or rejecting it in one test does
        /// not affect another.
        /// </summary>
        public readonly X509Certificate2 Trusted = Client("trusted"), Unknown = Client("unknown"), Disallowed = Client("disallowed"), Auto = Client("auto");
        private readonly X509Certificate2 m_server;

        public TlsFixture()
        {
            // As MainFrm's constructor: asking whether the stores can be written opens them.
            Assert.True(new ServerTrustAndRejected().Make().CanTrust && new PeerTrustAndRejected().Make().CanTrust);
            CertificateTrustAndReject server = new ServerTrustAndRejected().Make();
            // A server certificate is made only when the server trust list is empty; otherwise
            // m_server stays null, so Dispose removes only a certificate this fixture created.
            if (server.TrustList.Count == 0)
                server.Trust(m_server = new SelfSignedCertificateInfoFactory().MakeICertificate(new SelfSignedCertData(DateTimeOffset.Now,
                    new X500DistinguishedName("cn=" + ServerTrustAndRejected.ServerCanonicalName), DateTimeOffset.Now.AddYears(1))));
            foreach (X509Certificate2 client in new[] { Trusted, Unknown, Disallowed, Auto })
                Change(StoreName.Root, store => store.Add(new X509Certificate2(client.RawData)));
            Start(Port, false);
            Start(AutoTrustPort, true);
        }

        /// <summary>
        /// The listener thread reads the static port and flags, so they are set before it starts
        /// and only reset to false after a connect has succeeded; later listeners then start
        /// without TLS or AutoTrust.
        /// </summary>
        private static void Start(int port, bool autoTrust)
        {
            StTcpServer.port = port;
            StTcpServer.enableMtls = true;
            CertificateManagerMainFrm._autoImport = autoTrust;
            new Thread(StTcpServer.ThreadProc) { IsBackground = true }.Start();
            // It makes up to 100 tries, 100 ms apart; the sleep is in the loop step, so a success
            // on the first try breaks out without waiting.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) break; }
                catch (System.Net.Sockets.SocketException) { }
            StTcpServer.enableMtls = CertificateManagerMainFrm._autoImport = false;
        }

        /// <summary>A self-signed client certificate with its key (2048 bits: the factory's 4096 take long here).</summary>
        private static X509Certificate2 Client(string name)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair key = keys.GenerateKeyPair();
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // The GUID in the name keeps every generated certificate distinct from those of other
            // runs.
            X509Name dn = new X509Name("CN=" + name + " " + Guid.NewGuid());
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(dn);
            generator.SetSubjectDN(dn);
            // The certificate is valid from a day before to a day after the current UTC time.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(key.Public);
            Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
            // Packing the key and certificate into PKCS#12 and loading that gives an
            // X509Certificate2 that carries its private key, which SslStream needs to present it
            // as a client certificate.
            pfx.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private))) });
            MemoryStream data = new MemoryStream();
            pfx.Save(data, new char[0], random);
            // The empty password here matches the empty one used in Save, and Exportable leaves
            // the key extractable.
            return new X509Certificate2(data.ToArray(), string.Empty, X509KeyStorageFlags.Exportable);
        }

        private static void Change(StoreName name, Action<X509Store> change)
        {
            // The LocalMachine store is opened ReadWrite for each change and closed straight
            // afterwards.
            X509Store store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }

        internal WireClient Connect(int port, X509Certificate2 certificate) => new WireClient(port, stream =>
        {
            // The callback accepts any server certificate, so the outcome depends only on how the
            // server judges the client.
            SslStream tls = new SslStream(stream, false, (s, c, ch, e) => true);
            // Only TLS 1.2 is allowed, the target host is "gateway", and there is no revocation
            // check; the given certificate is the only one offered.
            tls.AuthenticateAsClient("gateway", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
            return tls;
        });

        public void Dispose()
        {
            foreach (X509Certificate2 client in new[] { Trusted, Unknown, Disallowed, Auto })
                foreach (StoreName name in new[] { StoreName.Root, StoreName.TrustedPeople, StoreName.Disallowed })
                    Change(name, store => store.Remove(new X509Certificate2(client.RawData)));
            if (m_server == null)
                return;
            new ServerTrustAndRejected().Make().Remove(m_server);
            // Setting PersistKeyInCsp to false and then calling Clear deletes the machine key
            // container that held the created server certificate's private key.
            new RSACryptoServiceProvider(new CspParameters { KeyContainerName = X509CertsStore.MonoKeyContainer(m_server), Flags = CspProviderFlags.UseMachineKeyStore }) { PersistKeyInCsp = false }.Clear();
        }
    }

    [Collection("gateway")]
    public class TlsTests : IClassFixture<TlsFixture>
    {
        private readonly TlsFixture m_tls;
        public TlsTests(TlsFixture tls) { m_tls = tls; }

        private static CertificateTrustAndReject Peers() => new PeerTrustAndRejected().Make();

        /// <summary>Refused in the handshake, not by a closed port.</summary>
        private void AssertRefused(int port, X509Certificate2 client)
        {
            // Record.Exception gives null when the call succeeds, and the assertion then reports
            // "accepted".
            Exception refused = Record.Exception(() => { using (WireClient wire = m_tls.Connect(port, client)) wire.Call(1, 5); });
            // A handshake refusal shows up as AuthenticationException or IOException; a closed
            // port would give a SocketException and fail here.
            Assert.True(refused is AuthenticationException || refused is IOException, refused?.ToString() ?? "accepted");
        }

        [Fact]
        public void TrustedClientSpeaksWithItsIdentity()
        {
            X509Certificate2 client = m_tls.Trusted;
            // A public copy is trusted in the peer store before connecting.
            Peers().Trust(new X509Certificate2(client.RawData));
            using (WireClient wire = m_tls.Connect(m_tls.Port, client))
            {
                Assert.Equal(5, wire.Call(1, 5).GetValue());
                // The server lists the session under the hex hash of the client certificate.
                Assert.Contains(StTcpServer.GetList(), info => info.guestID.UniqueID == client.GetCertHashString());
            }
        }

        [Fact]
        public void UnknownClientIsRefused()
        {
            AssertRefused(m_tls.Port, m_tls.Unknown);
        }

        [Fact]
        public void DisallowedClientIsRefusedEvenWithAutoTrust()
        {
            X509Certificate2 client = m_tls.Disallowed;
            Peers().Reject(new X509Certificate2(client.RawData));
            // The certificate was rejected first, so even the AutoTrust port refuses it and does
            // not move it into the trust list.
            AssertRefused(m_tls.AutoTrustPort, client);
            Assert.DoesNotContain(client, Peers().TrustList.Cast<X509Certificate2>());
        }

        [Fact]
        public void UnknownClientIsTrustedAndStoredWithAutoTrust()
        {
            X509Certificate2 client = m_tls.Auto;
            using (WireClient wire = m_tls.Connect(m_tls.AutoTrustPort, client))
                Assert.Equal(5, wire.Call(1, 5).GetValue());
            // AutoTrust accepted the unknown certificate and stored it among the trusted peers.
            Assert.Contains(client, Peers().TrustList.Cast<X509Certificate2>());
        }

        [Fact]
        public void ServerListKeepsOneCertificateWithPrivateKey()
        {
            // Two in-memory stores with the private-key check and a limit of 1 keep this test away
            // from the machine stores.
            CertificateTrustAndReject server = new CertificateTrustAndReject(new X509DummyCertsStore(new X509Certificate2Collection()),
                new X509DummyCertsStore(new X509Certificate2Collection()), ServerTrustAndRejected.m_CheckPrivateKey, 1);
            X509Certificate2 first = m_tls.Trusted, second = m_tls.Unknown;
            server.Trust(first);
            server.Trust(second);
            // A copy rebuilt from RawData has no private key, so trusting it throws; with a limit
            // of 1 the list then holds only second, which took first's place.
            Assert.ThrowsAny<Exception>(() => server.Trust(new X509Certificate2(first.RawData)));
            Assert.Equal(new[] { second }, server.TrustList.Cast<X509Certificate2>());
        }
    }
}
