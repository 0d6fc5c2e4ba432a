// Data protection through the running gateway and the StudioDataProtection stand-in: a client
// obfuscates each protected field and, when File->Data Protection has switched protection on,
// protects it first with the key from the key store (the scheme the README describes).
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    /// <summary>
    /// Shares the gateway fixture with the other gateway test classes. Being in one collection also
    /// keeps them from running in parallel, which matters because AppPath is static.
    /// </summary>
    [Collection("gateway")]
    public class DataProtectionTests : IDisposable
    {
        private const string Connection = "Provider=MySqlConnector;Server=127.0.0.1;Database=studio";
        private readonly GatewayFixture m_gateway;
        public DataProtectionTests(GatewayFixture gateway) { m_gateway = gateway; }
        /// <summary>
        /// xUnit disposes each test's instance, so clearing the static AppPath here leaves
        /// protection off for whatever runs next.
        /// </summary>
        public void Dispose() => StudioDataProtection.AppPath = null; // other tests' clients find protection off

        /// <summary>
        /// Appends a checksum character (the sum of all chars), XORs each char with the key
        /// repeated over the length, writes each result as four hex digits and puts "#" in front.
        /// For "ab" and key "k": the sum is 195, then 97^107=0x0A, 98^107=0x09 and 195^107=0xA8,
        /// giving "#000A000900A8".
        /// </summary>
        private static string Protect(string s, string key) =>
            "#" + string.Concat(s.Append((char)s.Sum(c => c)).Select((c, i) => (c ^ key[i % key.Length]).ToString("X4")));

        private static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>File->Data Protection for the folder; gives the key store's key.</summary>
        private static string Configure(string folder)
        {
            StudioDataProtection.AppPath = folder;
            using (Form form = new Form())
            {
                form.Show();
                new StudioDataProtection().Configure();
            }
            // The key store is named after the fixture's port. The key is the rest of the first
            // line starting "key=", and First throws if no such line was written.
            string store = Path.Combine(folder, "StudioDatabaseGateway_" + GatewayFixture.Port + ".dpkey");
            return File.ReadAllLines(store).First(l => l.StartsWith("key=")).Substring(4);
        }

        /// <summary>
        /// Command 129 takes the text, a name and the folder, and answers a single bool.
        /// </summary>
        private static bool CheckText(WireClient client, string text, string folder) =>
            (bool)client.Call(129, text, "Gateway.Tests", folder).GetValue();

        [Fact]
        public void FileDataProtectionSwitchesProtection()
        {
            string folder = NewFolder();
            Configure(folder);
            Assert.True(new StudioDataProtection().HasDataProtection());
            // A second Configure on the same folder switches protection back off, so the two calls
            // toggle it.
            Configure(folder);
            Assert.False(new StudioDataProtection().HasDataProtection());
        }

        [Fact]
        public void DataProtectionTellsWhetherTheCheckTextMatches()
        {
            string folder = NewFolder(), key = Configure(folder);
            using (WireClient client = m_gateway.Connect())
            {
                Assert.True(CheckText(client, WireClient.Obfuscate(Protect("Data Protection", key)), folder));
                // The same text protected with a wrong key must be rejected.
                Assert.False(CheckText(client, WireClient.Obfuscate(Protect("Data Protection", "wrong")), folder));
            }
        }

        [Fact]
        public void LoginAndOpenTakeProtectedPasswords()
        {
            string key = Configure(NewFolder());
            Func<string, string> p = s => WireClient.Obfuscate(Protect(s, key));
            using (WireClient login = m_gateway.Connect(), open = m_gateway.Connect())
            {
                // A handle of zero or more means the login went through.
                Assert.True((int)login.Call(18, 2, p(Connection), p("studio"), p("studio"), 5, 0, 30).GetValue() >= 0);
                StBuffer answer = open.Call(16, 3, p(Connection), p("studio"), p("studio"), 5, "dp_open", true, false, 0, false, false, false,
                    1, "name", 3, 0);
                // The first answer value is skipped; only the second, a bool, is checked.
                answer.GetValue();
                Assert.True((bool)answer.GetValue());
            }
        }

        [Fact]
        public void ProtectionOffTakesOnlyObfuscatedText()
        {
            string folder = NewFolder();
            using (WireClient client = m_gateway.Connect())
            {
                Assert.False(CheckText(client, WireClient.Obfuscate(Protect("Data Protection", "key")), folder));
                Assert.True(CheckText(client, WireClient.Obfuscate("Data Protection"), folder));
                Assert.True((int)client.Call(18, 2, WireClient.Obfuscate(Connection), WireClient.Obfuscate("studio"), WireClient.Obfuscate("studio"), 5, 0, 30).GetValue() >= 0);
            }
        }

        [Fact]
        public void ValueThatDoesNotDecodeStaysAsSent()
        {
            StudioDataProtection.AppPath = NewFolder();
            // A value that does not decode comes back unchanged, with succeeded false.
            Assert.Equal("studio", new StudioDataProtection().Decrypt("studio", out bool succeeded));
            Assert.False(succeeded);
        }
    }
}
