// TLS client-certificate mode: two more listeners started as MainFrm_Load does with enableTLS:1,
// one of them with AutoTrust:1, beside the fixture's plain one. The server certificate and the
// client certificates are made here through CertStoreManager's own factory; each client's
// certificate is a trusted root (so its chain holds) and is taken out of every store at the end.
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CertStoreManager;
using Studio.ADOServer;
using Xunit;

namespace Gateway.Tests
{
    public sealed class TlsFixture : IDisposable
    {
        public readonly int Port = GatewayFixture.Port + 1, AutoTrustPort = GatewayFixture.Port + 2;
        private readonly X509Certificate2 m_server;
        private readonly System.Collections.Generic.List<X509Certificate2> m_clients = new System.Collections.Generic.List<X509Certificate2>();

        public TlsFixture()
        {
            // As MainFrm's constructor: asking whether the stores can be written opens them.
            Assert.True(new ServerTrustAndRejected().Make().CanTrust && new PeerTrustAndRejected().Make().CanTrust);
            CertificateTrustAndReject server = new ServerTrustAndRejected().Make();
            if (server.TrustList.Count == 0)
                server.Trust(m_server = Make(ServerTrustAndRejected.ServerCanonicalName));
            Start(Port, false);
            Start(AutoTrustPort, true);
        }

        private static void Start(int port, bool autoTrust)
        {
            StTcpServer.port = port;
            StTcpServer.enableMtls = true;
            CertificateManagerMainFrm._autoImport = autoTrust;
            new Thread(StTcpServer.ThreadProc) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) break; }
                catch (System.Net.Sockets.SocketException) { }
            StTcpServer.enableMtls = CertificateManagerMainFrm._autoImport = false;
        }

        private static X509Certificate2 Make(string name) =>
            new SelfSignedCertificateInfoFactory().MakeICertificate(new SelfSignedCertData(DateTimeOffset.Now.AddDays(-1), new X500DistinguishedName("cn=" + name), DateTimeOffset.Now.AddYears(1)));

        /// <summary>A client certificate whose self-signed chain the machine trusts.</summary>
        public X509Certificate2 Client(string name)
        {
            X509Certificate2 client = Make(name + " " + Guid.NewGuid());
            m_clients.Add(client);
            Change(StoreName.Root, store => store.Add(new X509Certificate2(client.RawData)));
            return client;
        }

        private static void Change(StoreName name, Action<X509Store> change)
        {
            X509Store store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }

        internal WireClient Connect(int port, X509Certificate2 certificate) => new WireClient(port, stream =>
        {
            SslStream tls = new SslStream(stream, false, (s, c, ch, e) => true);
            tls.AuthenticateAsClient("gateway", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
            return tls;
        });

        public void Dispose()
        {
            foreach (X509Certificate2 client in m_clients)
                foreach (StoreName name in new[] { StoreName.Root, StoreName.TrustedPeople, StoreName.Disallowed })
                    Change(name, store => store.Remove(client));
            if (m_server == null)
                return;
            new ServerTrustAndRejected().Make().Remove(m_server);
            new RSACryptoServiceProvider(new CspParameters { KeyContainerName = m_server.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore }) { PersistKeyInCsp = false }.Clear();
        }
    }

    [Collection("gateway")]
    public class TlsTests : IClassFixture<TlsFixture>
    {
        private readonly TlsFixture m_tls;
        public TlsTests(TlsFixture tls) { m_tls = tls; }

        private static CertificateTrustAndReject Peers() => new PeerTrustAndRejected().Make();

        [Fact]
        public void TrustedClientSpeaksWithItsIdentity()
        {
            X509Certificate2 client = m_tls.Client("trusted");
            Peers().Trust(new X509Certificate2(client.RawData));
            using (WireClient wire = m_tls.Connect(m_tls.Port, client))
            {
                Assert.Equal(5, wire.Call(1, 5).GetValue());
                Assert.Contains(StTcpServer.GetList(), info => info.guestID.UniqueID == client.GetCertHashString());
            }
        }

        [Fact]
        public void UnknownClientIsRefused()
        {
            X509Certificate2 client = m_tls.Client("unknown");
            Assert.ThrowsAny<Exception>(() => { using (WireClient wire = m_tls.Connect(m_tls.Port, client)) wire.Call(1, 5); });
        }

        [Fact]
        public void DisallowedClientIsRefusedEvenWithAutoTrust()
        {
            X509Certificate2 client = m_tls.Client("disallowed");
            Peers().Reject(new X509Certificate2(client.RawData));
            Assert.ThrowsAny<Exception>(() => { using (WireClient wire = m_tls.Connect(m_tls.AutoTrustPort, client)) wire.Call(1, 5); });
            Assert.DoesNotContain(client, Peers().TrustList.Cast<X509Certificate2>());
        }

        [Fact]
        public void UnknownClientIsTrustedAndStoredWithAutoTrust()
        {
            X509Certificate2 client = m_tls.Client("auto");
            using (WireClient wire = m_tls.Connect(m_tls.AutoTrustPort, client))
                Assert.Equal(5, wire.Call(1, 5).GetValue());
            Assert.Contains(client, Peers().TrustList.Cast<X509Certificate2>());
        }

        [Fact]
        public void ServerListKeepsOneCertificateWithPrivateKey()
        {
            CertificateTrustAndReject server = new CertificateTrustAndReject(new X509DummyCertsStore(new X509Certificate2Collection()),
                new X509DummyCertsStore(new X509Certificate2Collection()), ServerTrustAndRejected.m_CheckPrivateKey, 1);
            X509Certificate2 first = m_tls.Client("first"), second = m_tls.Client("second");
            server.Trust(first);
            server.Trust(second);
            Assert.ThrowsAny<Exception>(() => server.Trust(new X509Certificate2(first.RawData)));
            Assert.Equal(new[] { second }, server.TrustList.Cast<X509Certificate2>());
        }
    }
}
