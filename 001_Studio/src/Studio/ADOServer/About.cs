/*
 * The About window opened from the tray menu: it shows the product name and the version of
 * the running executable. MainFrm creates it again once closed, and closes it with itself.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Studio.ADOServer
{
    internal class About : Form
    {
        public About()
        {
            Text = "About Studio ADO Gateway";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 110);
            StartPosition = FormStartPosition.CenterScreen;

            Label product = new Label();
            product.Text = "Studio ADO Gateway";
            product.Font = new Font(Font, FontStyle.Bold);
            product.SetBounds(12, 12, 296, 20);

            Label version = new Label();
            version.Name = "version";
            version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            version.SetBounds(12, 36, 296, 20);

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(233, 75, 75, 23);
            ok.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { product, version, ok });
            AcceptButton = ok;
        }
    }
}
