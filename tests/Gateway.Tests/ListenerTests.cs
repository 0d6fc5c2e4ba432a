/*
 * These tests drive the gateway's shared listener with raw wire calls and check that it keeps
 * answering: the version handshake, an unknown command, clients that reset straight away, and the
 * tracer switching files while another thread writes. Where the point is that the listener
 * survived, a test ends by asking for version 5 again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class ListenerTests
    {
        private readonly GatewayFixture m_gateway;
        public ListenerTests(GatewayFixture gateway) { m_gateway = gateway; }

        [Fact]
        public void VersionAnswersFive()
        {
            using (WireClient client = m_gateway.Connect())
                Assert.Equal(5, client.Call(1, 5).GetValue());
        }

        [Fact]
        public void UnknownCommandAnswersProtocolError()
        {
            using (WireClient client = m_gateway.Connect())
            {
                // Command 200 answers error -2, and the same connection still serves the next
                // call.
                Assert.Equal(-2, Assert.Throws<WireError>(() => client.Call(200)).Code);
                Assert.Equal(5, client.Call(1, 5).GetValue());
            }
        }

        [Fact]
        public void ClientThatResetsAtOnceLeavesTheListenerRunning()
        {
            for (int i = 0; i < 5; i++)
                using (TcpClient reset = new TcpClient("127.0.0.1", GatewayFixture.Port))
                    reset.Client.LingerState = new LingerOption(true, 0);
            // This gives the listener time to handle the resets before the check.
            Thread.Sleep(200);
            using (WireClient client = m_gateway.Connect())
                Assert.Equal(5, client.Call(1, 5).GetValue());
        }

        [Fact]
        public void TraceWhileTheTraceFileIsSwitchedOrEnded()
        {
            string file = Path.GetTempFileName();
            Exception error = null;
            bool done = false;
            StTracer.SetFileName(file);
            StTracer.Enabled = true;
            Thread writer = new Thread(() =>
            {
                try { while (!done) StTracer.Trace(LogType.trace, 1, 1, "row"); }
                catch (Exception e) { error = e; }
            });
            writer.Start();
            // The main thread ends and reopens the trace file up to 2000 times while the writer
            // traces, and stops early once the writer has failed.
            for (int i = 0; i < 2000 && error == null; i++)
            {
                StTracer.End();
                StTracer.SetFileName(file);
            }
            done = true;
            writer.Join();
            StTracer.Enabled = false;
            StTracer.End();
            Assert.Null(error);
        }
    }
}
