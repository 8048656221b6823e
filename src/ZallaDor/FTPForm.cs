using System;
using System.Windows.Forms;

namespace ZallaDor
{
    /// <summary>
    /// Opened by Ctrl+Shift+S: the server path and the credentials that the downloads send.
    /// </summary>
    public partial class FTPForm : Form
    {
        private ZallaDor _installer;

        public FTPForm(ZallaDor installer)
        {
            InitializeComponent();
            _installer = installer;
        }

        private void butSave_Click(object sender, EventArgs e)
        {
            _installer.SetFTPPath(tbPath.Text);
            _installer.SetFTPUser(tbUser.Text);
            _installer.SetFTPPassword(tbPassword.Text);
            Close();
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
