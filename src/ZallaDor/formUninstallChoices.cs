using System;
using System.Windows.Forms;

namespace ZallaDor
{
    /// <summary>
    /// Asked at a start with -u, before anything else: the choice goes into RunParms. Closing the
    /// dialog without a choice is Cancel, so that nothing is installed.
    /// </summary>
    public partial class formUninstallChoices : Form
    {
        public formUninstallChoices()
        {
            InitializeComponent();
        }

        private void butUninstall_Click(object sender, EventArgs e)
        {
            RunParms.Uninstall = true;
            DialogResult = DialogResult.OK;
        }

        private void butRollBack_Click(object sender, EventArgs e)
        {
            RunParms.RollBack = true;
            DialogResult = DialogResult.OK;
        }

        private void butRepair_Click(object sender, EventArgs e)
        {
            RunParms.Reinit = true;
            DialogResult = DialogResult.OK;
        }

        private void formUninstallChoices_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
            {
                RunParms.Cancel = true;
            }
        }
    }
}
