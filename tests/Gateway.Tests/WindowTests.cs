// The gateway window's jobs that a test can drive: the log options dialog and what the log shows,
// the log's trimming, and the connections tree built from the live connections.
using System;
using System.Linq;
using System.Windows.Forms;
using Studio.ADOServer;
using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class WindowTests
    {
        private readonly GatewayFixture m_gateway;
        public WindowTests(GatewayFixture gateway) { m_gateway = gateway; }

        [Fact]
        public void ConnectionsTreeShowsTheLiveConnectionsUnderTheirClients()
        {
            using (WireClient ado = m_gateway.Connect())
            using (WireClient db = m_gateway.Connect())
            using (StConnections window = new StConnections())
            {
                ado.Call(1, 5);
                int handle = (int)ado.Call(16, 2, AdoLayerTests.MariaDb, "", "", 0, "wtree", true, false, 0, false, false, false,
                    1, "Name", 3, 1, 0, 0).GetValue();
                int login = (int)db.Call(18, 1, AdoLayerTests.MariaDb, "", "", 0, 0, 30).GetValue();
                window.Show();
                Application.DoEvents();
                TreeView tree = window.Controls.OfType<TreeView>().Single();
                string dump = tree.Nodes.Count + ";";
                foreach (TreeNode n in tree.Nodes) dump += n.Text + " " + n.Nodes.Count + ";";
                try { typeof(StConnections).GetMethod("PopulateTree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(window, null); }
                catch (Exception e) { dump += e.InnerException; }
                foreach (TreeNode n in tree.Nodes) dump += n.Text + " " + n.Nodes.Count + ";";
                Assert.Equal("", dump);
            }
        }
    }
}
