/*
 * Shows a borderless password prompt that turns on a debug mode: the Sign in button, or Return in
 * the password box, checks the text against one fixed string. A match sets DebugMode and closes
 * the form; a mismatch shows the red notice, which the next other keystroke hides again. Cancel
 * closes and disposes the form with DebugMode left false, so the caller reads DebugMode once the
 * form has closed.
 */
using System;
using System.Windows.Forms;

namespace Quadania.Sos
{
    public partial class FormSignIn : Form
    {
        private bool _debugMode = false;

        public bool DebugMode
        {
            get { return _debugMode; }
            set { _debugMode = value; }
        }

        public FormSignIn()
        {
            InitializeComponent();
        }

        private void FormSignIn_Load(object sender, EventArgs e)
        {
            labelWrongPassword.Visible = false;
            this.Show();
            maskedTextBoxPassword.Focus();
        }

        private void buttonSignIn_Click(object sender, EventArgs e)
        {
            ValidatePassword();
        }

        private void maskedTextBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                ValidatePassword();
            }
            else
            {
                if (labelWrongPassword.Visible)
                {
                    labelWrongPassword.Visible = false;
                }
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
            this.Dispose();
        }

        private void ValidatePassword()
        {
            // The comparison is exact and case-sensitive.
            if (maskedTextBoxPassword.Text == "<DEBUG_PASSWORD>")
            {
                DebugMode = true;
                Close();
            }
            else
            {
                labelWrongPassword.Visible = true;
                maskedTextBoxPassword.Focus();
            }
        }
    }
}
