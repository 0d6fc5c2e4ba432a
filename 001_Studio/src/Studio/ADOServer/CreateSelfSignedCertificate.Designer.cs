namespace Studio.ADOServer
{
    partial class CreateSelfSignedCertificate
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.textCommonName = new System.Windows.Forms.TextBox();
            this.textBoxStADOSvr = new System.Windows.Forms.TextBox();
            this.textBoxOrganizationValue = new System.Windows.Forms.TextBox();
            this.textOrganization = new System.Windows.Forms.TextBox();
            this.textBoxUnit = new System.Windows.Forms.TextBox();
            this.textOrganizationUnit = new System.Windows.Forms.TextBox();
            this.textBoxCity = new System.Windows.Forms.TextBox();
            this.textLocationName = new System.Windows.Forms.TextBox();
            this.textBoxSize = new System.Windows.Forms.TextBox();
            this.textStateProvince = new System.Windows.Forms.TextBox();
            this.textBoxCountry = new System.Windows.Forms.TextBox();
            this.textCountry = new System.Windows.Forms.TextBox();
            this.textBoxMachineName = new System.Windows.Forms.TextBox();
            this.textMachine = new System.Windows.Forms.TextBox();
            this.textBoxYearsValidFor = new System.Windows.Forms.TextBox();
            this.textYearsValidFor = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textCommonName
            // 
            this.textCommonName.BackColor = System.Drawing.SystemColors.Control;
            this.textCommonName.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textCommonName.Location = new System.Drawing.Point(24, 24);
            this.textCommonName.Name = "textCommonName";
            this.textCommonName.Size = new System.Drawing.Size(279, 19);
            this.textCommonName.TabIndex = 10;
            this.textCommonName.Text = "Common Name:";
            // 
            // textBoxStADOSvr
            // 
            this.textBoxStADOSvr.Location = new System.Drawing.Point(24, 59);
            this.textBoxStADOSvr.Name = "textBoxStADOSvr";
            this.textBoxStADOSvr.Size = new System.Drawing.Size(337, 26);
            this.textBoxStADOSvr.TabIndex = 0;
            this.textBoxStADOSvr.Text = "StADOSvr";
            this.textBoxStADOSvr.Enabled = false;
            // 
            // textBoxOrganizationValue
            // 
            this.textBoxOrganizationValue.Location = new System.Drawing.Point(24, 144);
            this.textBoxOrganizationValue.Name = "textBoxOrganizationValue";
            this.textBoxOrganizationValue.Size = new System.Drawing.Size(337, 26);
            this.textBoxOrganizationValue.TabIndex = 1;
            this.textBoxOrganizationValue.Text = "Organization";
            // 
            // textOrganization
            // 
            this.textOrganization.BackColor = System.Drawing.SystemColors.Control;
            this.textOrganization.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textOrganization.Location = new System.Drawing.Point(24, 109);
            this.textOrganization.Name = "textOrganization";
            this.textOrganization.Size = new System.Drawing.Size(279, 19);
            this.textOrganization.TabIndex = 11;
            this.textOrganization.Text = "Organization:";
            // 
            // textBoxUnit
            // 
            this.textBoxUnit.Location = new System.Drawing.Point(24, 229);
            this.textBoxUnit.Name = "textBoxUnit";
            this.textBoxUnit.Size = new System.Drawing.Size(337, 26);
            this.textBoxUnit.TabIndex = 2;
            this.textBoxUnit.Text = "Unit";
            // 
            // textOrganizationUnit
            // 
            this.textOrganizationUnit.BackColor = System.Drawing.SystemColors.Control;
            this.textOrganizationUnit.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textOrganizationUnit.Location = new System.Drawing.Point(24, 194);
            this.textOrganizationUnit.Name = "textOrganizationUnit";
            this.textOrganizationUnit.Size = new System.Drawing.Size(279, 19);
            this.textOrganizationUnit.TabIndex = 12;
            this.textOrganizationUnit.Text = "Organization Unit:";
            // 
            // textBoxCity
            // 
            this.textBoxCity.Location = new System.Drawing.Point(24, 314);
            this.textBoxCity.Name = "textBoxCity";
            this.textBoxCity.Size = new System.Drawing.Size(337, 26);
            this.textBoxCity.TabIndex = 3;
            this.textBoxCity.Text = "City";
            // 
            // textLocationName
            // 
            this.textLocationName.BackColor = System.Drawing.SystemColors.Control;
            this.textLocationName.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textLocationName.Location = new System.Drawing.Point(24, 280);
            this.textLocationName.Name = "textLocationName";
            this.textLocationName.Size = new System.Drawing.Size(279, 19);
            this.textLocationName.TabIndex = 13;
            this.textLocationName.Text = "Location Name:";
            // 
            // textBoxSize
            // 
            this.textBoxSize.Location = new System.Drawing.Point(24, 399);
            this.textBoxSize.Name = "textBoxSize";
            this.textBoxSize.Size = new System.Drawing.Size(337, 26);
            this.textBoxSize.TabIndex = 4;
            this.textBoxSize.Text = "State";
            // 
            // textStateProvince
            // 
            this.textStateProvince.BackColor = System.Drawing.SystemColors.Control;
            this.textStateProvince.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textStateProvince.Location = new System.Drawing.Point(24, 364);
            this.textStateProvince.Name = "textStateProvince";
            this.textStateProvince.Size = new System.Drawing.Size(279, 19);
            this.textStateProvince.TabIndex = 14;
            this.textStateProvince.Text = "State/Province:";
            // 
            // textBoxCountry
            // 
            this.textBoxCountry.Location = new System.Drawing.Point(24, 484);
            this.textBoxCountry.Name = "textBoxCountry";
            this.textBoxCountry.Size = new System.Drawing.Size(337, 26);
            this.textBoxCountry.TabIndex = 5;
            this.textBoxCountry.Text = "US";
            // 
            // textCountry
            // 
            this.textCountry.BackColor = System.Drawing.SystemColors.Control;
            this.textCountry.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textCountry.Location = new System.Drawing.Point(24, 449);
            this.textCountry.Name = "textCountry";
            this.textCountry.Size = new System.Drawing.Size(279, 19);
            this.textCountry.TabIndex = 15;
            this.textCountry.Text = "Country(2 letters):";
            // 
            // textBoxMachineName
            // 
            this.textBoxMachineName.Location = new System.Drawing.Point(385, 59);
            this.textBoxMachineName.Name = "textBoxMachineName";
            this.textBoxMachineName.Size = new System.Drawing.Size(337, 26);
            this.textBoxMachineName.TabIndex = 6;
            this.textBoxMachineName.Text = "[Machine Name]";
            this.textBoxMachineName.Enabled = false;
            // 
            // textMachine
            // 
            this.textMachine.BackColor = System.Drawing.SystemColors.Control;
            this.textMachine.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textMachine.Location = new System.Drawing.Point(385, 24);
            this.textMachine.Name = "textMachine";
            this.textMachine.Size = new System.Drawing.Size(279, 19);
            this.textMachine.TabIndex = 16;
            this.textMachine.Text = "Machine:";
            // 
            // textBoxYearsValidFor
            // 
            this.textBoxYearsValidFor.Location = new System.Drawing.Point(385, 144);
            this.textBoxYearsValidFor.Name = "textBoxYearsValidFor";
            this.textBoxYearsValidFor.Size = new System.Drawing.Size(337, 26);
            this.textBoxYearsValidFor.TabIndex = 7;
            this.textBoxYearsValidFor.Text = "1";
            // 
            // textYearsValidFor
            // 
            this.textYearsValidFor.BackColor = System.Drawing.SystemColors.Control;
            this.textYearsValidFor.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textYearsValidFor.Location = new System.Drawing.Point(385, 109);
            this.textYearsValidFor.Name = "textYearsValidFor";
            this.textYearsValidFor.Size = new System.Drawing.Size(279, 19);
            this.textYearsValidFor.TabIndex = 17;
            this.textYearsValidFor.Text = "Years Valid For:";
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(492, 478);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(99, 38);
            this.buttonOK.TabIndex = 8;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(612, 478);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(110, 38);
            this.buttonCancel.TabIndex = 9;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_click);
            // 
            // CreateSelfSignedCertificate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(748, 539);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textYearsValidFor);
            this.Controls.Add(this.textBoxYearsValidFor);
            this.Controls.Add(this.textBoxMachineName);
            this.Controls.Add(this.textMachine);
            this.Controls.Add(this.textBoxCountry);
            this.Controls.Add(this.textCountry);
            this.Controls.Add(this.textBoxSize);
            this.Controls.Add(this.textStateProvince);
            this.Controls.Add(this.textBoxCity);
            this.Controls.Add(this.textLocationName);
            this.Controls.Add(this.textBoxUnit);
            this.Controls.Add(this.textOrganizationUnit);
            this.Controls.Add(this.textBoxOrganizationValue);
            this.Controls.Add(this.textOrganization);
            this.Controls.Add(this.textBoxStADOSvr);
            this.Controls.Add(this.textCommonName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CreateSelfSignedCertificate";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Self-Signed Certificate Information";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox textCommonName;
        private System.Windows.Forms.TextBox textBoxStADOSvr;
        private System.Windows.Forms.TextBox textBoxOrganizationValue;
        private System.Windows.Forms.TextBox textOrganization;
        private System.Windows.Forms.TextBox textBoxUnit;
        private System.Windows.Forms.TextBox textOrganizationUnit;
        private System.Windows.Forms.TextBox textBoxCity;
        private System.Windows.Forms.TextBox textLocationName;
        private System.Windows.Forms.TextBox textBoxSize;
        private System.Windows.Forms.TextBox textStateProvince;
        private System.Windows.Forms.TextBox textBoxCountry;
        private System.Windows.Forms.TextBox textCountry;
        private System.Windows.Forms.TextBox textBoxMachineName;
        private System.Windows.Forms.TextBox textMachine;
        private System.Windows.Forms.TextBox textBoxYearsValidFor;
        private System.Windows.Forms.TextBox textYearsValidFor;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
