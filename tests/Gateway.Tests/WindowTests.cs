// The gateway window's jobs that a test can drive: Log->Options and what the log then shows, the
// log's trimming, File->Integrated Security persisted, and Monitor->Connections built from the live
// connections. Every INI a test changes is put back as it was.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Studio.ADOServer;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    [Collection("gateway")]
    public class WindowTests
    {
        private readonly GatewayFixture m_gateway;
        public WindowTests(GatewayFixture gateway) { m_gateway = gateway; }

        /// <summary>
        /// It saves the file's bytes, or notes that the file was absent, and after the action
        /// writes them back or deletes the file, even when the action throws.
        /// </summary>
        private static void KeepingFile(string path, Action action)
        {
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try { action(); }
            finally { if (saved == null) File.Delete(path); else File.WriteAllBytes(path, saved); }
        }

        /// <summary>Pumps messages until the log box's timer has drained the queue.</summary>
        private static string LogText(MainFrm window)
        {
            // It pumps messages for 2 s with 20 ms pauses so the form's timer can move queued log
            // lines into the text box.
            for (DateTime end = DateTime.Now.AddSeconds(2); DateTime.Now < end; Application.DoEvents())
                System.Threading.Thread.Sleep(20);
            return window.Controls.OfType<TextBox>().Single().Text;
        }

        [Fact]
        public void LogOptionsOkChangesWhatTheLogShowsAndKeepsItForTheNextStart()
        {
            KeepingFile(IniFile.GetIniPublicFile(), () =>
            {
                MainFrm window = new MainFrm();
                // The options dialog is modal, so PerformClick below blocks; this WinForms timer
                // still ticks inside the dialog's message loop and fills in and confirms the
                // dialog.
                Timer answer = new Timer { Interval = 100, Enabled = true };
                answer.Tick += delegate
                {
                    StADOConfigLog dialog = Application.OpenForms.OfType<StADOConfigLog>().FirstOrDefault();
                    if (dialog == null)
                        return;
                    // The timer is stopped first so a later tick does not click again.
                    answer.Stop();
                    dialog.ShowDateTime = false;
                    dialog.ShowType = true;
                    dialog.LogLevel = LogType.warning;
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                // This is the fourth item of the second menu, which opens Log->Options.
                window.Menu.MenuItems[1].MenuItems[3].PerformClick();
                Logger.Enabled = true;
                Logger.Log(LogType.information, 0, 0, "quiet");
                // At level warning only this entry passes; with no date and with the type shown,
                // it appears as [WARN], the text, and a blank line.
                Logger.Log(LogType.warning, 0, 0, "loud");
                string text = LogText(window);
                Assert.Contains("[WARN]\r\nloud\r\n\r\n", text);
                Assert.DoesNotContain("quiet", text);
                // The chosen options are read back from the stored settings, which is what the
                // next start uses.
                Assert.Equal(new object[] { false, true, 20 }, new object[] { StDBSettings.GetDateTime(), StDBSettings.GetMessageType(), StDBSettings.GetTraceLevel() });
            });
        }

        [Fact]
        public void LogKeepsTheNewest32767Characters()
        {
            MainFrm window = new MainFrm();
            Logger.Enabled = true;
            // 100 entries of about 504 characters each come to over 50,000 in all, more than the
            // 32767 the box keeps, so the oldest are cut from the front.
            for (int i = 0; i < 100; i++)
                Logger.Log(LogType.error, 0, 0, "m" + i + new string('x', 500));
            string text = LogText(window);
            Assert.Equal(32767, text.Length);
            Assert.Contains("m99" + new string('x', 500), text);
            Assert.DoesNotContain("m0" + new string('x', 500), text);
        }

        [Fact]
        public void AboutOpensAgainAfterItWasClosed()
        {
            MainFrm window = new MainFrm();
            // The File context menu is a private field read by reflection; its first item opens
            // About.
            MenuItem about = ((ContextMenu)typeof(MainFrm).GetField("File", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(window)).MenuItems[0];
            about.PerformClick();
            // Single requires exactly one About window each time, so closing the first has to let
            // a new one open.
            Application.OpenForms.OfType<About>().Single().Close();
            about.PerformClick();
            Application.OpenForms.OfType<About>().Single().Close();
        }

        [Fact]
        public void IntegratedSecurityIsFlippedAndPersisted()
        {
            // The setting lives in StADOSvr.ini beside the gateway assembly, and KeepingFile
            // restores that file afterwards.
            string ini = Path.Combine(Path.GetDirectoryName(typeof(MainFrm).Assembly.Location), "StADOSvr.ini");
            KeepingFile(ini, () =>
            {
                MenuItem item = new MainFrm().Menu.MenuItems[0].MenuItems[3];
                bool before = item.Checked;
                item.PerformClick();
                Assert.Equal(!before, item.Checked);
                Assert.Equal(!before, StDBSettings.GetIntegratedSecurity());
            });
        }

        [Fact]
        public void ConnectionsTreeShowsTheLiveConnectionsUnderTheirClients()
        {
            using (WireClient ado = m_gateway.Connect())
            using (WireClient db = m_gateway.Connect())
            using (StConnections window = new StConnections())
            {
                ado.Call(1, 5);
                // Command 16 on one client gives a Connection node numbered in decimal, and LOGIN
                // on another client gives a DB Connection node shown in hex.
                int handle = (int)ado.Call(16, 2, AdoLayerTests.MariaDb, "", "", 0, "wtree", true, false, 0, false, false, false,
                    1, "Name", 3, 1, 0, 0).GetValue();
                int login = (int)db.Call(18, 1, AdoLayerTests.MariaDb, "", "", 0, 0, 30).GetValue();
                window.Show();
                // Refresh rebuilds the tree: the root's children are the clients, and each client
                // node holds its connections.
                window.Controls.OfType<Button>().Single(b => b.Text == "Refresh").PerformClick();
                TreeNode[] clients = window.Controls.OfType<TreeView>().Single().Nodes[0].Nodes.Cast<TreeNode>().ToArray();
                Assert.Contains(clients, c => c.Nodes.Cast<TreeNode>().Any(n => n.Text == "Connection [" + handle + "]"));
                Assert.Contains(clients, c => c.Nodes.Cast<TreeNode>().Any(n => n.Text == "DB Connection [0x" + login.ToString("X") + "]"));
            }
        }
    }
}
