// Starts the gateway's listener once for the test run, as MainFrm_Load does: the port and the
// secure-channel flag go into StTcpServer's static fields and ThreadProc runs on its own thread.
using System.Threading;
using Studio.ADOServer;
using Xunit;

namespace Gateway.Tests
{
    public sealed class GatewayFixture : System.IDisposable
    {
        public static readonly int Port = int.Parse(System.Environment.GetEnvironmentVariable("GATEWAY_TEST_PORT") ?? "39970");
        private static readonly object s_lock = new object();
        private static bool s_started;
        private static Thread s_listener;

        public GatewayFixture()
        {
            lock (s_lock)
            {
                if (s_started)
                    return;
                StTcpServer.port = Port;
                StTcpServer.enableMtls = false;
                s_listener = new Thread(StTcpServer.ThreadProc) { IsBackground = true };
                s_listener.Start();
                for (int i = 0; i < 100 && !Listening(); i++)
                    Thread.Sleep(100);
                s_started = true;
            }
        }

        private static bool Listening()
        {
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", Port)) return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        // The listener is told to finish as MainFrm_Closed does, so the test domain can unload.
        public void Dispose()
        {
            StTcpServer.end = true;
            s_listener.Join(5000);
        }

        internal WireClient Connect() => new WireClient(Port);
    }

    [CollectionDefinition("gateway")]
    public sealed class GatewayCollection : ICollectionFixture<GatewayFixture> { }
}
