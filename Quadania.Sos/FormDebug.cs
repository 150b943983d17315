/*
 * Borderless form with disabled name, address, UUID, architecture and UEFI fields. Its load
 * handler leaves them empty.
 */
using System;
using System.Windows.Forms;
using Quadania.Common.DataContract;

namespace Quadania.Sos
{
    public partial class FormDebug : Form
    {

        public FormDebug()
        {
            InitializeComponent();
        }

        private void FormDebug_Load(object sender, EventArgs e)
        {
            
        }
    }
}
