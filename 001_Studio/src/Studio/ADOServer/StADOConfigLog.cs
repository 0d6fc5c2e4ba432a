/*
 * The log options dialog opened by Log->Options: whether log lines show the date and time and the
 * message type, and the lowest level that is shown. OK keeps the choices in the public INI through
 * StDBSettings, so they hold for the next start, and hands them back to MainFrm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    internal class StADOConfigLog : Form
    {
        private readonly CheckBox checkDateTime = new CheckBox();
        private readonly CheckBox checkType = new CheckBox();
        private readonly ComboBox comboLevel = new ComboBox();

        public StADOConfigLog()
        {
            Text = "Log Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(260, 140);
            StartPosition = FormStartPosition.CenterParent;

            checkDateTime.Text = "Show date and time";
            checkDateTime.SetBounds(12, 12, 236, 20);
            checkType.Text = "Show message type";
            checkType.SetBounds(12, 36, 236, 20);

            Label labelLevel = new Label();
            labelLevel.Text = "Level:";
            labelLevel.SetBounds(12, 66, 60, 20);
            comboLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            comboLevel.Items.AddRange(new object[] { LogType.trace, LogType.information, LogType.warning, LogType.error, LogType.none });
            comboLevel.SetBounds(80, 63, 168, 21);

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(92, 105, 75, 23);
            ok.Click += new EventHandler(buttonOK_Click);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(173, 105, 75, 23);

            Controls.AddRange(new Control[] { checkDateTime, checkType, labelLevel, comboLevel, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public bool ShowDateTime
        {
            get { return checkDateTime.Checked; }
            set { checkDateTime.Checked = value; }
        }

        public bool ShowType
        {
            get { return checkType.Checked; }
            set { checkType.Checked = value; }
        }

        public LogType LogLevel
        {
            get { return (LogType)comboLevel.SelectedItem; }
            set { comboLevel.SelectedItem = value; }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            StDBSettings.DateTime(0, ShowDateTime);
            StDBSettings.MessageType(1, ShowType);
            StDBSettings.TraceLevel((int)LogType.information, (int)LogLevel);
            DialogResult = DialogResult.OK;
        }
    }
}
