/*
 * A dialog that turns its text boxes into an X.500 subject and has the server trust store trust a
 * self-signed certificate for it. The constructor gets the store manager from a factory and fills
 * in the common name and machine name, which the designer makes read-only. OK builds the
 * certificate data, asks before overwriting, trusts the result and always closes the form.
 */
using System;
using System.Windows.Forms;

namespace Studio.ADOServer
{
    public partial class CreateSelfSignedCertificate : Form
    {
        private readonly CertStoreManager.CertificateTrustAndReject m_serverCertificateManager;
        private readonly CertStoreManager.ICertificateX509Factory m_certFactory;
        private readonly CertStoreManager.CertificateTrustAndRejectFactory m_CertManagerFactory;
        public CreateSelfSignedCertificate()
        {
            m_CertManagerFactory = new CertStoreManager.ServerTrustAndRejected();
            m_serverCertificateManager = m_CertManagerFactory.Make();
            m_certFactory = new CertStoreManager.SelfSignedCertificateInfoFactory();

            InitializeComponent();

            textBoxMachineName.Text = Environment.MachineName;
            textBoxStADOSvr.Text = CertStoreManager.ServerTrustAndRejected.ServerCanonicalName;
            Activate();
            BringToFront();
            TopMost = true;
        }
        private void buttonCancel_click(object sender, EventArgs e)
        {
          
            Close();
        }
        private void buttonOK_click(object sender, EventArgs e)
        {
            // Each field becomes one comma-separated attribute, for example "..., o=Organization,
            // ou=Unit, l=City, st=State, c=US, ...".
            // No blanks around "=": Mono keeps them in the values, and the common name would no
            // longer match the server certificate's name.
            var subject = "cn=" + textBoxStADOSvr.Text + ", o=" + textBoxOrganizationValue.Text + ", ou=" + 
                textBoxUnit.Text + ", l=" + textBoxCity.Text + ", st=" + textBoxSize.Text + ", c=" + textBoxCountry.Text +
                ", g=" + textBoxMachineName.Text;

            try
            {
                // Validity starts now and lasts the entered number of years; text that is not a
                // number makes int.Parse throw, so the error box appears and nothing is trusted.
                var data = new CertStoreManager.SelfSignedCertData(DateTimeOffset.Now, new System.Security.Cryptography.X509Certificates.X500DistinguishedName(subject), DateTimeOffset.Now.AddYears(int.Parse(textBoxYearsValidFor.Text)));

                // The prompt appears only when the trust list already holds a certificate; an
                // empty list goes straight to Trust.
                var result = m_serverCertificateManager.TrustList.Count < 1 ? DialogResult.OK :
                    MessageBox.Show("This operation will overwrite the current server certificate. Press OK if you want to proceed.", "Certificate overwritting.", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

                if (result == DialogResult.OK)
                    m_serverCertificateManager.Trust(m_certFactory.MakeICertificate(data));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Self Signed Server Certificate Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Close();
        }
    }
}
