namespace Quadania.Sos
{
    partial class FormComputer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBoxPassphrase = new System.Windows.Forms.TextBox();
            this.labelPassphrase = new System.Windows.Forms.Label();
            this.buttonSetName = new System.Windows.Forms.Button();
            this.comboBoxGroups = new System.Windows.Forms.ComboBox();
            this.labelGroups = new System.Windows.Forms.Label();
            this.labelIPAddress = new System.Windows.Forms.Label();
            this.labelMACAddress = new System.Windows.Forms.Label();
            this.labelUUID = new System.Windows.Forms.Label();
            this.textBoxUUID = new System.Windows.Forms.TextBox();
            this.textBoxMACAddress = new System.Windows.Forms.TextBox();
            this.textBoxIPAddress = new System.Windows.Forms.TextBox();
            this.labelComputers = new System.Windows.Forms.Label();
            this.comboBoxComputers = new System.Windows.Forms.ComboBox();
            this.labelHeadline = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBoxPassphrase
            // 
            this.textBoxPassphrase.Location = new System.Drawing.Point(89, 141);
            this.textBoxPassphrase.Name = "textBoxPassphrase";
            this.textBoxPassphrase.Size = new System.Drawing.Size(230, 20);
            this.textBoxPassphrase.TabIndex = 0;
            this.textBoxPassphrase.TextChanged += new System.EventHandler(this.textBoxPassphrase_TextChanged);
            // 
            // labelPassphrase
            // 
            this.labelPassphrase.AutoSize = true;
            this.labelPassphrase.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelPassphrase.Location = new System.Drawing.Point(12, 144);
            this.labelPassphrase.Name = "labelPassphrase";
            this.labelPassphrase.Size = new System.Drawing.Size(62, 13);
            this.labelPassphrase.TabIndex = 1;
            this.labelPassphrase.Text = "Passphrase";
            // 
            // buttonSetName
            // 
            this.buttonSetName.Location = new System.Drawing.Point(244, 226);
            this.buttonSetName.Name = "buttonSetName";
            this.buttonSetName.Size = new System.Drawing.Size(75, 23);
            this.buttonSetName.TabIndex = 2;
            this.buttonSetName.Text = "Set Name";
            this.buttonSetName.UseVisualStyleBackColor = true;
            this.buttonSetName.Click += new System.EventHandler(this.buttonSetName_Click);
            // 
            // comboBoxGroups
            // 
            this.comboBoxGroups.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxGroups.FormattingEnabled = true;
            this.comboBoxGroups.Location = new System.Drawing.Point(89, 167);
            this.comboBoxGroups.Name = "comboBoxGroups";
            this.comboBoxGroups.Size = new System.Drawing.Size(230, 21);
            this.comboBoxGroups.TabIndex = 3;
            this.comboBoxGroups.SelectedIndexChanged += new System.EventHandler(this.comboBoxGroups_SelectedIndexChanged);
            // 
            // labelGroups
            // 
            this.labelGroups.AutoSize = true;
            this.labelGroups.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelGroups.Location = new System.Drawing.Point(12, 170);
            this.labelGroups.Name = "labelGroups";
            this.labelGroups.Size = new System.Drawing.Size(41, 13);
            this.labelGroups.TabIndex = 1;
            this.labelGroups.Text = "Groups";
            // 
            // labelIPAddress
            // 
            this.labelIPAddress.AutoSize = true;
            this.labelIPAddress.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelIPAddress.Location = new System.Drawing.Point(12, 52);
            this.labelIPAddress.Name = "labelIPAddress";
            this.labelIPAddress.Size = new System.Drawing.Size(61, 13);
            this.labelIPAddress.TabIndex = 1;
            this.labelIPAddress.Text = "IP Address:";
            // 
            // labelMACAddress
            // 
            this.labelMACAddress.AutoSize = true;
            this.labelMACAddress.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelMACAddress.Location = new System.Drawing.Point(12, 78);
            this.labelMACAddress.Name = "labelMACAddress";
            this.labelMACAddress.Size = new System.Drawing.Size(71, 13);
            this.labelMACAddress.TabIndex = 1;
            this.labelMACAddress.Text = "MAC Address";
            // 
            // labelUUID
            // 
            this.labelUUID.AutoSize = true;
            this.labelUUID.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelUUID.Location = new System.Drawing.Point(12, 104);
            this.labelUUID.Name = "labelUUID";
            this.labelUUID.Size = new System.Drawing.Size(34, 13);
            this.labelUUID.TabIndex = 1;
            this.labelUUID.Text = "UUID";
            // 
            // textBoxUUID
            // 
            this.textBoxUUID.Location = new System.Drawing.Point(89, 101);
            this.textBoxUUID.Name = "textBoxUUID";
            this.textBoxUUID.Size = new System.Drawing.Size(230, 20);
            this.textBoxUUID.TabIndex = 0;
            // 
            // textBoxMACAddress
            // 
            this.textBoxMACAddress.Location = new System.Drawing.Point(89, 75);
            this.textBoxMACAddress.Name = "textBoxMACAddress";
            this.textBoxMACAddress.Size = new System.Drawing.Size(230, 20);
            this.textBoxMACAddress.TabIndex = 0;
            // 
            // textBoxIPAddress
            // 
            this.textBoxIPAddress.Location = new System.Drawing.Point(89, 49);
            this.textBoxIPAddress.Name = "textBoxIPAddress";
            this.textBoxIPAddress.Size = new System.Drawing.Size(230, 20);
            this.textBoxIPAddress.TabIndex = 0;
            // 
            // labelComputers
            // 
            this.labelComputers.AutoSize = true;
            this.labelComputers.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelComputers.Location = new System.Drawing.Point(12, 197);
            this.labelComputers.Name = "labelComputers";
            this.labelComputers.Size = new System.Drawing.Size(57, 13);
            this.labelComputers.TabIndex = 1;
            this.labelComputers.Text = "Computers";
            // 
            // comboBoxComputers
            // 
            this.comboBoxComputers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxComputers.FormattingEnabled = true;
            this.comboBoxComputers.Location = new System.Drawing.Point(89, 194);
            this.comboBoxComputers.Name = "comboBoxComputers";
            this.comboBoxComputers.Size = new System.Drawing.Size(230, 21);
            this.comboBoxComputers.TabIndex = 3;
            this.comboBoxComputers.SelectedIndexChanged += new System.EventHandler(this.comboBoxComputers_SelectedIndexChanged);
            // 
            // labelHeadline
            // 
            this.labelHeadline.AutoSize = true;
            this.labelHeadline.Font = new System.Drawing.Font("Arial Narrow", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHeadline.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.labelHeadline.Location = new System.Drawing.Point(12, 9);
            this.labelHeadline.Name = "labelHeadline";
            this.labelHeadline.Size = new System.Drawing.Size(161, 29);
            this.labelHeadline.TabIndex = 8;
            this.labelHeadline.Text = "Identify computer";
            // 
            // FormComputer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(335, 261);
            this.Controls.Add(this.labelHeadline);
            this.Controls.Add(this.comboBoxComputers);
            this.Controls.Add(this.comboBoxGroups);
            this.Controls.Add(this.buttonSetName);
            this.Controls.Add(this.labelComputers);
            this.Controls.Add(this.labelGroups);
            this.Controls.Add(this.labelUUID);
            this.Controls.Add(this.labelMACAddress);
            this.Controls.Add(this.labelIPAddress);
            this.Controls.Add(this.labelPassphrase);
            this.Controls.Add(this.textBoxIPAddress);
            this.Controls.Add(this.textBoxMACAddress);
            this.Controls.Add(this.textBoxUUID);
            this.Controls.Add(this.textBoxPassphrase);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormComputer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ComputerForm";
            this.Load += new System.EventHandler(this.ComputerForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.TextBox textBoxPassphrase;
        private System.Windows.Forms.Label labelPassphrase;
        private System.Windows.Forms.Button buttonSetName;
        private System.Windows.Forms.ComboBox comboBoxGroups;
        private System.Windows.Forms.Label labelGroups;
        private System.Windows.Forms.Label labelIPAddress;
        private System.Windows.Forms.Label labelMACAddress;
        private System.Windows.Forms.Label labelUUID;
        private System.Windows.Forms.TextBox textBoxUUID;
        private System.Windows.Forms.TextBox textBoxMACAddress;
        private System.Windows.Forms.TextBox textBoxIPAddress;
        private System.Windows.Forms.Label labelComputers;
        private System.Windows.Forms.ComboBox comboBoxComputers;
        private System.Windows.Forms.Label labelHeadline;
    }
}
