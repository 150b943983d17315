namespace Quadania.Sos
{
    partial class FormDebug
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
            this.labelUUID = new System.Windows.Forms.Label();
            this.labelMACAddress = new System.Windows.Forms.Label();
            this.labelIPAddress = new System.Windows.Forms.Label();
            this.textBoxIPAddress = new System.Windows.Forms.TextBox();
            this.textBoxMACAddress = new System.Windows.Forms.TextBox();
            this.textBoxUUID = new System.Windows.Forms.TextBox();
            this.textBoxArchitecture = new System.Windows.Forms.TextBox();
            this.textBoxUEFI = new System.Windows.Forms.TextBox();
            this.labelArchitecture = new System.Windows.Forms.Label();
            this.labelUEFI = new System.Windows.Forms.Label();
            this.textBoxComputerName = new System.Windows.Forms.TextBox();
            this.labelComputerName = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelUUID
            // 
            this.labelUUID.AutoSize = true;
            this.labelUUID.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelUUID.Location = new System.Drawing.Point(9, 89);
            this.labelUUID.Name = "labelUUID";
            this.labelUUID.Size = new System.Drawing.Size(37, 13);
            this.labelUUID.TabIndex = 7;
            this.labelUUID.Text = "UUID:";
            // 
            // labelMACAddress
            // 
            this.labelMACAddress.AutoSize = true;
            this.labelMACAddress.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelMACAddress.Location = new System.Drawing.Point(9, 63);
            this.labelMACAddress.Name = "labelMACAddress";
            this.labelMACAddress.Size = new System.Drawing.Size(74, 13);
            this.labelMACAddress.TabIndex = 8;
            this.labelMACAddress.Text = "MAC Address:";
            // 
            // labelIPAddress
            // 
            this.labelIPAddress.AutoSize = true;
            this.labelIPAddress.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelIPAddress.Location = new System.Drawing.Point(9, 37);
            this.labelIPAddress.Name = "labelIPAddress";
            this.labelIPAddress.Size = new System.Drawing.Size(61, 13);
            this.labelIPAddress.TabIndex = 9;
            this.labelIPAddress.Text = "IP Address:";
            // 
            // textBoxIPAddress
            // 
            this.textBoxIPAddress.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxIPAddress.Enabled = false;
            this.textBoxIPAddress.Location = new System.Drawing.Point(86, 34);
            this.textBoxIPAddress.Name = "textBoxIPAddress";
            this.textBoxIPAddress.Size = new System.Drawing.Size(230, 20);
            this.textBoxIPAddress.TabIndex = 5;
            // 
            // textBoxMACAddress
            // 
            this.textBoxMACAddress.Enabled = false;
            this.textBoxMACAddress.Location = new System.Drawing.Point(86, 60);
            this.textBoxMACAddress.Name = "textBoxMACAddress";
            this.textBoxMACAddress.Size = new System.Drawing.Size(230, 20);
            this.textBoxMACAddress.TabIndex = 4;
            // 
            // textBoxUUID
            // 
            this.textBoxUUID.Enabled = false;
            this.textBoxUUID.Location = new System.Drawing.Point(86, 86);
            this.textBoxUUID.Name = "textBoxUUID";
            this.textBoxUUID.Size = new System.Drawing.Size(230, 20);
            this.textBoxUUID.TabIndex = 6;
            // 
            // textBoxArchitecture
            // 
            this.textBoxArchitecture.Enabled = false;
            this.textBoxArchitecture.Location = new System.Drawing.Point(86, 112);
            this.textBoxArchitecture.Name = "textBoxArchitecture";
            this.textBoxArchitecture.Size = new System.Drawing.Size(230, 20);
            this.textBoxArchitecture.TabIndex = 6;
            // 
            // textBoxUEFI
            // 
            this.textBoxUEFI.Enabled = false;
            this.textBoxUEFI.Location = new System.Drawing.Point(86, 138);
            this.textBoxUEFI.Name = "textBoxUEFI";
            this.textBoxUEFI.Size = new System.Drawing.Size(230, 20);
            this.textBoxUEFI.TabIndex = 6;
            // 
            // labelArchitecture
            // 
            this.labelArchitecture.AutoSize = true;
            this.labelArchitecture.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelArchitecture.Location = new System.Drawing.Point(9, 115);
            this.labelArchitecture.Name = "labelArchitecture";
            this.labelArchitecture.Size = new System.Drawing.Size(67, 13);
            this.labelArchitecture.TabIndex = 7;
            this.labelArchitecture.Text = "Architecture:";
            // 
            // labelUEFI
            // 
            this.labelUEFI.AutoSize = true;
            this.labelUEFI.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelUEFI.Location = new System.Drawing.Point(9, 141);
            this.labelUEFI.Name = "labelUEFI";
            this.labelUEFI.Size = new System.Drawing.Size(45, 13);
            this.labelUEFI.TabIndex = 7;
            this.labelUEFI.Text = "Is UEFI:";
            // 
            // textBoxComputerName
            // 
            this.textBoxComputerName.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxComputerName.Enabled = false;
            this.textBoxComputerName.Location = new System.Drawing.Point(86, 8);
            this.textBoxComputerName.Name = "textBoxComputerName";
            this.textBoxComputerName.Size = new System.Drawing.Size(230, 20);
            this.textBoxComputerName.TabIndex = 5;
            // 
            // labelComputerName
            // 
            this.labelComputerName.AutoSize = true;
            this.labelComputerName.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.labelComputerName.Location = new System.Drawing.Point(9, 11);
            this.labelComputerName.Name = "labelComputerName";
            this.labelComputerName.Size = new System.Drawing.Size(38, 13);
            this.labelComputerName.TabIndex = 9;
            this.labelComputerName.Text = "Name:";
            // 
            // FormDebug
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.ClientSize = new System.Drawing.Size(331, 167);
            this.Controls.Add(this.labelUEFI);
            this.Controls.Add(this.labelArchitecture);
            this.Controls.Add(this.labelUUID);
            this.Controls.Add(this.labelMACAddress);
            this.Controls.Add(this.labelComputerName);
            this.Controls.Add(this.labelIPAddress);
            this.Controls.Add(this.textBoxComputerName);
            this.Controls.Add(this.textBoxIPAddress);
            this.Controls.Add(this.textBoxMACAddress);
            this.Controls.Add(this.textBoxUEFI);
            this.Controls.Add(this.textBoxArchitecture);
            this.Controls.Add(this.textBoxUUID);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDebug";
            this.Text = "DebugForm";
            this.Load += new System.EventHandler(this.FormDebug_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label labelUUID;
        private System.Windows.Forms.Label labelMACAddress;
        private System.Windows.Forms.Label labelIPAddress;
        private System.Windows.Forms.TextBox textBoxIPAddress;
        private System.Windows.Forms.TextBox textBoxMACAddress;
        private System.Windows.Forms.TextBox textBoxUUID;
        private System.Windows.Forms.TextBox textBoxArchitecture;
        private System.Windows.Forms.TextBox textBoxUEFI;
        private System.Windows.Forms.Label labelArchitecture;
        private System.Windows.Forms.Label labelUEFI;
        private System.Windows.Forms.TextBox textBoxComputerName;
        private System.Windows.Forms.Label labelComputerName;
    }
}
