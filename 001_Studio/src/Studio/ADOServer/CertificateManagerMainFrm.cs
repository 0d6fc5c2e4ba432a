/*
 * The certificate manager window: lists the server certificate and the trusted and rejected
 * client certificates, and lets the user trust, reject, remove and create the server's
 * self-signed certificate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CertStoreManager;
using Studio.ADOServer.DB;

namespace Studio.ADOServer
{
    internal class CertificateManagerMainFrm : Form
    {
        /// <summary>
        /// Set from the AutoTrust: command-line argument; it starts from the AutoTrustCerts
        /// setting, and StTcpServer reads it when the listener starts.
        /// </summary>
        internal static bool _autoImport = StDBSettings.GetAutoTrustCerts();

        private readonly CertificateTrustAndRejectFactory m_serverCertManager = new ServerTrustAndRejected();
        private readonly CertificateTrustAndRejectFactory m_clientCertManager = new PeerTrustAndRejected(StoreLocation.LocalMachine);
        private readonly ListView listCertificates = new ListView();

        public CertificateManagerMainFrm()
        {
            Text = "Certificate Manager";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 300);
            StartPosition = FormStartPosition.CenterScreen;

            listCertificates.View = View.Details;
            listCertificates.FullRowSelect = true;
            listCertificates.MultiSelect = false;
            listCertificates.HideSelection = false;
            listCertificates.Columns.Add("List", 80);
            listCertificates.Columns.Add("Subject", 300);
            listCertificates.Columns.Add("Thumbprint", 140);
            listCertificates.Columns.Add("Expires", 90);
            listCertificates.SetBounds(12, 12, 616, 236);
            Controls.Add(listCertificates);

            AddButton("Create...", 12, (s, e) => { new CreateSelfSignedCertificate().ShowDialog(this); });
            AddButton("Import...", 100, buttonImport_Click);
            AddButton("Trust", 188, (s, e) => m_clientCertManager.Make().Trust(SelectedCertificate(false)));
            AddButton("Reject", 276, (s, e) => m_clientCertManager.Make().Reject(SelectedCertificate(false)));
            AddButton("Remove", 364, (s, e) =>
            {
                X509Certificate2 certificate = SelectedCertificate(true);
                (listCertificates.SelectedItems[0].Text == "Server" ? m_serverCertManager : m_clientCertManager).Make().Remove(certificate);
            });
            Button close = new Button();
            close.Text = "Close";
            close.DialogResult = DialogResult.Cancel;
            close.SetBounds(553, 262, 75, 23);
            Controls.Add(close);
            CancelButton = close;

            FillList();
        }

        /// <summary>
        /// Every action refreshes the list from the stores; a failure is shown, not thrown.
        /// </summary>
        private void AddButton(string text, int left, EventHandler action)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(left, 262, 82, 23);
            button.Click += (s, e) =>
            {
                try
                {
                    action(s, e);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Certificate Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                FillList();
            };
            Controls.Add(button);
        }

        private void FillList()
        {
            listCertificates.Items.Clear();
            try
            {
                AddItems("Server", m_serverCertManager.Make().TrustList);
                CertificateTrustAndReject clientCertManager = m_clientCertManager.Make();
                AddItems("Trusted", clientCertManager.TrustList);
                AddItems("Rejected", clientCertManager.RejectList);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Certificate Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AddItems(string list, System.Collections.IList certificates)
        {
            foreach (X509Certificate2 certificate in certificates)
            {
                ListViewItem item = new ListViewItem(new string[] { list, certificate.Subject, certificate.Thumbprint, certificate.NotAfter.ToShortDateString() });
                item.Tag = certificate;
                listCertificates.Items.Add(item);
            }
        }

        /// <summary>
        /// Trust and Reject apply to client certificates only; Remove also takes the server's.
        /// </summary>
        private X509Certificate2 SelectedCertificate(bool orServer)
        {
            if (listCertificates.SelectedItems.Count == 0 || (!orServer && listCertificates.SelectedItems[0].Text == "Server"))
                throw new Exception("Select a client certificate first.");
            return (X509Certificate2)listCertificates.SelectedItems[0].Tag;
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Certificates (*.cer;*.crt;*.der;*.pfx;*.p12)|*.cer;*.crt;*.der;*.pfx;*.p12|All files (*.*)|*.*";
            if (dialog.ShowDialog(this) == DialogResult.OK)
                m_clientCertManager.Make().Trust(new CertificateInfoFactory().MakeICertificate(new FileInfo(dialog.FileName)));
        }
    }
}
