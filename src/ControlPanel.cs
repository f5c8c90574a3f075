/*
 * User control that shows the plugin's status text and, when no config file exists, a button that
 * opens the setup dialog.
 */
using System;
using System.Windows.Forms;

namespace URadioServer.SDRSharp {
    internal partial class ControlPanel : UserControl  {

        Plugin plugin;

        public ControlPanel(Plugin plugin) {
            this.plugin = plugin;
            InitializeComponent();
        }

        public void OnStatusChanged() {
            // Status changes can be raised off the UI thread, so the call is re-posted through
            // Invoke. It is skipped while no window handle exists, and any exception from Invoke
            // is discarded.
            if (this.InvokeRequired) {
                if (this.IsHandleCreated) {
                    try {
                        this.Invoke(new MethodInvoker(OnStatusChanged));
                    } catch {
                    }
                }
            } else {
                lblStatus.Text = plugin.StatusString;
            }
        }

        public void ShowAssociateButton() {
            btnAssociateNode.Visible = true;
            lblStatus.Text = "Not associated";
        }

        void btnAssociateNode_Click(object sender, EventArgs e) {
            using (frmSetup setup = new frmSetup())
                setup.ShowDialog(this.ParentForm);
        }
    }
}
