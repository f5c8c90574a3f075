namespace URadioServer.SDRSharp {
    internal partial class ControlPanel {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnAssociateNode;
        private System.Windows.Forms.Label lblStatus;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.btnAssociateNode = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnAssociateNode
            // 
            this.btnAssociateNode.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnAssociateNode.Location = new System.Drawing.Point(3, 20);
            this.btnAssociateNode.Name = "btnAssociateNode";
            this.btnAssociateNode.Size = new System.Drawing.Size(205, 23);
            this.btnAssociateNode.TabIndex = 1;
            this.btnAssociateNode.Text = "Associate DraleTor node";
            this.btnAssociateNode.UseVisualStyleBackColor = true;
            this.btnAssociateNode.Visible = false;
            this.btnAssociateNode.Click += new System.EventHandler(this.btnAssociateNode_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(3, 2);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(37, 13);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "Status";
            // 
            // ControlPanel
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnAssociateNode);
            this.Name = "ControlPanel";
            this.Size = new System.Drawing.Size(211, 76);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
