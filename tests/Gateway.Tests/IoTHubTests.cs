// IoT hub jobs through the running gateway and the device client stand-in
// (stubs/Microsoft.Azure.Devices.Client): a LOGIN on an "AZUREIOTHUB:" connection, then the
// AZURE_IOTHUB_* commands for a device of its own per test; the stand-in delivers each message
// body to a file under IOTHUB_DELIVERY_DIR/<HostName>/<DeviceId>.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Studio.ADOServer;
using Studio.Gateway.IoTHub;
using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class IoTHubTests
    {
        /// <summary>
        /// These are status numbers as the gateway answers them: Connected and NotCreated for the
        /// connection (message -1), and Unknown, Sent and Failed for message ids.
        /// </summary>
        private const int Connected = 3, NotCreated = 0, Unknown = 10, Sent = 12, Failed = 13;
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "iothub-tests");
        private readonly GatewayFixture m_gateway;
        /// <summary>
        /// A new device name for each test instance means a new delivery folder, so Single over its
        /// files sees only this test's message.
        /// </summary>
        private readonly string m_device = "dev-" + Guid.NewGuid().ToString("N");
        public IoTHubTests(GatewayFixture gateway)
        {
            m_gateway = gateway;
            // This is set before each test so that deliveries are written under Root.
            Environment.SetEnvironmentVariable("IOTHUB_DELIVERY_DIR", Root);
        }

        /// <summary>
        /// hub.localhost is the HostName in Connection, and the folder name after it is the
        /// DeviceId.
        /// </summary>
        private string Folder => Path.Combine(Root, "hub.localhost", m_device);
        private string Connection => "HostName=hub.localhost;DeviceId=" + m_device + ";SharedAccessKey=c2VjcmV0a2V5";

        /// <summary>LOGIN on "AZUREIOTHUB:", then AZURE_IOTHUB_OPEN with the options; gives the hub key.</summary>
        private static int Open(WireClient client, string options) =>
            (int)client.Call(123, (int)client.Call(18, 1, "AZUREIOTHUB:", "", "", 0, 0, 60).GetValue(), 0, options).GetValue();

        /// <summary>
        /// The static Open chains two calls: LOGIN (18) answers a login handle, which
        /// AZURE_IOTHUB_OPEN (123) takes; that call answers the hub key, or -1 when the connection
        /// string is refused.
        /// </summary>
        private int Open(WireClient client) => Open(client, "CONNECTION=" + WireClient.Obfuscate(Connection));

        /// <summary>
        /// Command 125 with message -1 answers the connection state; with a message id it answers
        /// that message's state.
        /// </summary>
        private static int Status(WireClient client, int hub, int message = -1) =>
            (int)client.Call(125, 0, hub, message).GetValue();

        /// <summary>
        /// It polls up to 50 times, 100 ms apart (about 5 s), then asks once more so the assertion
        /// reports the status actually reached rather than just a timeout.
        /// </summary>
        private static int WaitFor(WireClient client, int hub, int message, int status)
        {
            for (int i = 0; i < 50 && Status(client, hub, message) != status; i++)
                Thread.Sleep(100);
            return Status(client, hub, message);
        }

        /// <summary>
        /// Command 126 answers the new message id, or 0 when the message cannot be turned into
        /// bytes or the hub key is unknown.
        /// </summary>
        private static int Send(WireClient client, int hub, string message, string type) =>
            (int)client.Call(126, 0, hub, message, type, "").GetValue();

        [Fact]
        public void OpenConnectsWithTransportAndProxy()
        {
            using (WireClient client = m_gateway.Connect())
            {
                // Options are comma-separated KEY=value pairs; this one adds a transport and proxy
                // settings with credentials on top of the connection string.
                int hub = Open(client, "CONNECTION=" + WireClient.Obfuscate(Connection) + ",TRANSPORT=AMQP_WEBSOCKET_ONLY,USEPROXY=1," +
                    "PROXYADDRESS=localhost,PROXYPORT=3128,PROXYUSECREDENTIALS=1,PROXYUSER=" + WireClient.Obfuscate("u") + ",PROXYPASSWORD=" + WireClient.Obfuscate("p"));
                Assert.True(hub > 0);
                Assert.Equal(Connected, WaitFor(client, hub, -1, Connected));
            }
        }

        [Theory]
        [InlineData("UTF16", "hé", "6800E900")]
        [InlineData("UTF32", "hé", "68000000E9000000")]
        [InlineData("ASCII", "hé", "683F")]
        [InlineData("", "hé", "68C3A9")]
        [InlineData("HEX", "0aFF10", "0AFF10")]
        [InlineData("BASE64", "AQID", "010203")]
        [InlineData("FILEINGATEWAY", null, "040506")]
        public void SendMsgDeliversTheBody(string type, string message, string body)
        {
            // FILEINGATEWAY takes a file path on the gateway machine; in the null case the bytes
            // 4, 5, 6 are written to a temp file and its path is sent.
            if (message == null)
                File.WriteAllBytes(message = Path.GetTempFileName(), new byte[] { 4, 5, 6 });
            using (WireClient client = m_gateway.Connect())
            {
                int hub = Open(client);
                int id = Send(client, hub, message, type);
                Assert.Equal(Sent, WaitFor(client, hub, id, Sent));
                // The body bytes are compared as hex without dashes: UTF16 sends h and é as
                // little-endian pairs 68 00 E9 00, ASCII turns é into ? (3F), and the empty type
                // gives UTF-8 68 C3 A9.
                Assert.Equal(body, BitConverter.ToString(File.ReadAllBytes(Directory.GetFiles(Folder).Single())).Replace("-", ""));
            }
        }

        [Theory]
        [InlineData("HEX", "0aF")]
        [InlineData("BASE64", "A*ID")]
        [InlineData("FILEINGATEWAY", "/nonexistent/message.bin")]
        public void SendMsgThatDoesNotConvertSendsNothing(string type, string message)
        {
            // An odd-length hex string, a character outside base64, or a missing file each make
            // the send answer 0.
            using (WireClient client = m_gateway.Connect())
                Assert.Equal(0, Send(client, Open(client), message, type));
        }

        [Fact]
        public void ConcurrentSendsAreAllTracked()
        {
            // This test bypasses the wire and drives the connection object directly from several
            // threads.
            IoTHubConnection hub = IoTHubConnection.Create(new IoTHubConnectionConfig { ConnectionString = Connection });
            hub.Open();
            Exception error = null;
            int[] ids = new int[100];
            // Thread t fills slots t, t+4, t+8 and so on, so each of the 100 slots is written by
            // exactly one of the four threads.
            Thread[] senders = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                try { for (int i = t; i < ids.Length; i += 4) ids[i] = hub.SendMessage("m" + i); }
                catch (Exception e) { error = e; }
            })).ToArray();
            foreach (Thread t in senders)
                t.Start();
            try
            {
                // While the senders run, the main thread keeps reading the queue size and a
                // message id so that these reads race the sends; any exception lands in error.
                while (senders.Any(t => t.IsAlive))
                    hub.GetMessageId(hub.GetMessageQueueSize(out _), out _);
            }
            catch (Exception e) { error = e; }
            foreach (Thread t in senders)
                t.Join();
            Assert.Null(error);
            // It waits up to 5 s for the queue to drain before every id must report Sent.
            for (int i = 0; i < 50 && hub.GetMessageQueueSize(out _) > 0; i++)
                Thread.Sleep(100);
            Assert.All(ids, id => Assert.Equal(AzureIoTHubMessageStatus.Sent, hub.GetMessageStatus(id, out _)));
            hub.Dispose();
        }

        [Fact]
        public void UndeliveredMessagesQueueUntilCleared()
        {
            using (WireClient client = m_gateway.Connect())
            {
                int hub = Open(client);
                Assert.Equal(Connected, WaitFor(client, hub, -1, Connected));
                // Once connected, the device folder has to exist and be empty, because
                // Directory.Delete without recursion throws otherwise; a file with the same name
                // then blocks deliveries into it.
                Directory.Delete(Folder);
                File.WriteAllText(Folder, "");
                int first = Send(client, hub, "one", "ASCII"), second = Send(client, hub, "two", "ASCII");
                // Both failed sends stay queued; waiting for the second one to reach Failed comes
                // before the queue checks.
                Assert.Equal(Failed, WaitFor(client, hub, second, Failed));
                Assert.Equal(2, client.Call(131, 0, hub).GetValue());
                // Command 130 gives the id at a queue index, or -1 past the end; 131 answers the
                // queue size; 132 clears the queue and answers 0, after which the first message is
                // Unknown.
                Assert.Equal(new[] { first, second, -1 }, new[] { 0, 1, 2 }.Select(i => (int)client.Call(130, 0, hub, i).GetValue()));
                Assert.Equal(0, client.Call(132, 0, hub).GetValue());
                Assert.Equal(0, client.Call(131, 0, hub).GetValue());
                Assert.Equal(Unknown, Status(client, hub, first));
            }
        }

        [Fact]
        public void CloseEndsASharedConnectionWithItsLastHolder()
        {
            using (WireClient client = m_gateway.Connect())
            {
                int hub = Open(client);
                // A second open with the same connection string returns the same hub key, so two
                // holders now share one connection.
                Assert.Equal(hub, Open(client));
                // A close that releases a holder answers 1: the first leaves the hub Connected,
                // the second ends it so its status becomes NotCreated, and a third finds no holder
                // and answers 0.
                Assert.Equal(1, client.Call(124, 0, hub).GetValue());
                Assert.Equal(Connected, WaitFor(client, hub, -1, Connected));
                Assert.Equal(1, client.Call(124, 0, hub).GetValue());
                Assert.Equal(NotCreated, Status(client, hub));
                Assert.Equal(0, client.Call(124, 0, hub).GetValue());
            }
        }

        [Fact]
        public void BadConnectionStringOpensNothing()
        {
            using (WireClient client = m_gateway.Connect())
                Assert.Equal(-1, Open(client, "CONNECTION=" + WireClient.Obfuscate("HostName=hub.localhost;SharedAccessKey=c2VjcmV0a2V5")));
        }

        [Fact]
        public void UnknownHandleIsAnsweredAsNothing()
        {
            using (WireClient client = m_gateway.Connect())
            {
                // int.MaxValue is used as a key that no open has handed out, and every command
                // answers its empty value for it.
                Assert.Equal(NotCreated, Status(client, int.MaxValue));
                Assert.Equal(Unknown, Status(client, int.MaxValue, 1));
                Assert.Equal(0, Send(client, int.MaxValue, "one", "ASCII"));
                Assert.Equal(-1, client.Call(130, 0, int.MaxValue, 0).GetValue());
                Assert.Equal(-1, client.Call(131, 0, int.MaxValue).GetValue());
                Assert.Equal(-1, client.Call(132, 0, int.MaxValue).GetValue());
            }
        }

        [Fact]
        public void MonitorConnectionsShowsTheIoTHubConnection()
        {
            using (WireClient client = m_gateway.Connect())
            using (StConnections monitor = new StConnections())
            {
                int login = (int)client.Call(18, 1, "AZUREIOTHUB:", "", "", 0, 0, 60).GetValue();
                // PopulateTree is private, so it is invoked by reflection to fill the tree without
                // showing the window.
                typeof(StConnections).GetMethod("PopulateTree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(monitor, null);
                TreeView tree = monitor.Controls.OfType<TreeView>().Single();
                // Login handles are shown in hex; for example, a login of 26 appears as IoT hub
                // Connection [0x1A].
                Assert.Contains(tree.Nodes.Cast<TreeNode>().SelectMany(Flatten), n => n.Text == "IoT hub Connection [0x" + login.ToString("X") + "]");
            }
        }

        /// <summary>
        /// This is a pre-order walk (a node, then all its descendants), so the search covers every
        /// level of the tree.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<TreeNode> Flatten(TreeNode node) =>
            new[] { node }.Concat(node.Nodes.Cast<TreeNode>().SelectMany(Flatten));
    }
}
