/*
 * Setup dialog that links this computer to a node on a web service. Login hashes the password with
 * a fresh salt and requests the account's node list asynchronously. The reply fills a list, and
 * Finish writes the chosen node ID to the config file that Plugin.Initialize checks. The receiver
 * group stays disabled until at least one node has been loaded.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net;
using System.Text;

namespace URadioServer.SDRSharp
{
	public class frmSetup : Form
	{
		const string URL_GT_API = "https://www.draletor.com/api.php";

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox grpLogin;
		private System.Windows.Forms.Button btnLogin;
		private System.Windows.Forms.TextBox txtLoginPassword;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtLoginUsername;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox grpReceiver;
		private System.Windows.Forms.Button btnFinish;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ListBox lstNodes;

		private struct ReceiverInfo {
			public string Guid;
			public string Label;

			public override string ToString() {
				// The ListBox shows items through ToString, so entries display the label while
				// keeping the GUID.
				return this.Label;
			}
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				if (components != null) components.Dispose();
			base.Dispose(disposing);
		}
		
		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor
		/// geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.grpLogin = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtLoginUsername = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.txtLoginPassword = new System.Windows.Forms.TextBox();
			this.btnLogin = new System.Windows.Forms.Button();
			this.grpReceiver = new System.Windows.Forms.GroupBox();
			this.lstNodes = new System.Windows.Forms.ListBox();
			this.label4 = new System.Windows.Forms.Label();
			this.btnFinish = new System.Windows.Forms.Button();
			this.grpLogin.SuspendLayout();
			this.grpReceiver.SuspendLayout();
			this.SuspendLayout();
			// 
			// grpLogin
			// 
			this.grpLogin.Controls.Add(this.btnLogin);
			this.grpLogin.Controls.Add(this.txtLoginPassword);
			this.grpLogin.Controls.Add(this.label3);
			this.grpLogin.Controls.Add(this.txtLoginUsername);
			this.grpLogin.Controls.Add(this.label2);
			this.grpLogin.Controls.Add(this.label1);
			this.grpLogin.Location = new System.Drawing.Point(1, 1);
			this.grpLogin.Name = "grpLogin";
			this.grpLogin.Size = new System.Drawing.Size(326, 115);
			this.grpLogin.TabIndex = 0;
			this.grpLogin.TabStop = false;
			this.grpLogin.Text = "Login";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(11, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(276, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Please enter your DraleTor username and password:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(31, 39);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(58, 13);
			this.label2.TabIndex = 1;
			this.label2.Text = "Username:";
			// 
			// txtLoginUsername
			// 
			this.txtLoginUsername.Location = new System.Drawing.Point(118, 36);
			this.txtLoginUsername.Name = "txtLoginUsername";
			this.txtLoginUsername.Size = new System.Drawing.Size(201, 20);
			this.txtLoginUsername.TabIndex = 2;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(31, 65);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(56, 13);
			this.label3.TabIndex = 3;
			this.label3.Text = "Password:";
			// 
			// txtLoginPassword
			// 
			this.txtLoginPassword.Location = new System.Drawing.Point(118, 62);
			this.txtLoginPassword.Name = "txtLoginPassword";
			this.txtLoginPassword.Size = new System.Drawing.Size(201, 20);
			this.txtLoginPassword.TabIndex = 4;
			this.txtLoginPassword.UseSystemPasswordChar = true;
			// 
			// btnLogin
			// 
			this.btnLogin.Location = new System.Drawing.Point(244, 88);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new System.Drawing.Size(75, 23);
			this.btnLogin.TabIndex = 5;
			this.btnLogin.Text = "Login";
			this.btnLogin.UseVisualStyleBackColor = true;
			this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
			// 
			// grpReceiver
			// 
			this.grpReceiver.Controls.Add(this.btnFinish);
			this.grpReceiver.Controls.Add(this.label4);
			this.grpReceiver.Controls.Add(this.lstNodes);
			this.grpReceiver.Enabled = false;
			this.grpReceiver.Location = new System.Drawing.Point(1, 122);
			this.grpReceiver.Name = "grpReceiver";
			this.grpReceiver.Size = new System.Drawing.Size(326, 165);
			this.grpReceiver.TabIndex = 1;
			this.grpReceiver.TabStop = false;
			this.grpReceiver.Text = "Receiver";
			// 
			// lstNodes
			// 
			this.lstNodes.FormattingEnabled = true;
			this.lstNodes.Location = new System.Drawing.Point(9, 35);
			this.lstNodes.Name = "lstNodes";
			this.lstNodes.Size = new System.Drawing.Size(310, 95);
			this.lstNodes.TabIndex = 0;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(256, 13);
			this.label4.TabIndex = 1;
			this.label4.Text = "Select the node you want to set up on this computer:";
			// 
			// btnFinish
			// 
			this.btnFinish.Location = new System.Drawing.Point(245, 136);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(75, 23);
			this.btnFinish.TabIndex = 6;
			this.btnFinish.Text = "Finish";
			this.btnFinish.UseVisualStyleBackColor = true;
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// frmSetup
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(329, 288);
			this.Controls.Add(this.grpReceiver);
			this.Controls.Add(this.grpLogin);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSetup";
			this.Text = "DraleTor setup";
			this.grpLogin.ResumeLayout(false);
			this.grpLogin.PerformLayout();
			this.grpReceiver.ResumeLayout(false);
			this.grpReceiver.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion
		
		public frmSetup()
		{
			//
			// Erforderlich für die Unterstützung des Windows Forms-Designers
			//
			InitializeComponent();
		}

		private void btnLogin_Click(object sender, EventArgs e) {
			// Stays disabled until the reply handler re-enables it, which blocks overlapping
			// requests.
			grpLogin.Enabled = false;

			byte[] hash;
			// The password becomes lowercase hex MD5. The salt joins the current ticks and a
			// non-negative random int in decimal. The value sent is the hex SHA-1 of MD5-hex +
			// salt + username, and the salt travels alongside so the server can repeat the
			// computation.
			using (HashAlgorithm hashAlgo = new MD5CryptoServiceProvider())
				hash = hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(txtLoginPassword.Text));
			char[] hashChars = new char[2 * hash.Length];
			for (int i = 0; i < hash.Length; i++) {
				string hex = hash[i].ToString("x2");
				hex.CopyTo(0, hashChars, i*2, 2);
			}

			long ticks = DateTime.Now.Ticks;
			byte[] randomBytes = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(randomBytes);
			string salt = ticks.ToString() + (BitConverter.ToInt32(randomBytes, 0) & int.MaxValue).ToString();
			using (HashAlgorithm hashAlgo = new SHA1CryptoServiceProvider())
				hash = hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(new string(hashChars) + salt + txtLoginUsername.Text));
			hashChars = new char[2*hash.Length];
			for (int i = 0; i < hash.Length; i++) {
				string hex = hash[i].ToString("x2");
				hex.CopyTo(0, hashChars, i*2, 2);
			}

			string sURL = URL_GT_API + "?C=3110&A=mynodes&login=" + Uri.EscapeDataString(txtLoginUsername.Text)
			+"&password=" + Uri.EscapeDataString(new string(hashChars))
			+"&salt=" + Uri.EscapeDataString(salt)
			+"&OS=WINXP";
			WebClient wc = new WebClient();
			wc.DownloadStringCompleted += NodeListDownloadCompleted;
			// The client is passed as user state so the completion handler can dispose of it.
			wc.DownloadStringAsync(new Uri(sURL), wc);
		}

		void NodeListDownloadCompleted(object sender, DownloadStringCompletedEventArgs e) {
			WebClient wc = (WebClient)e.UserState;

			// The reply can arrive off the UI thread, so the list work runs through Invoke. It is
			// skipped once the form is closed, but the client is still disposed.
			if (!this.IsDisposed && this.IsHandleCreated) {
				this.Invoke(new MethodInvoker(delegate() {
						lstNodes.Items.Clear();
						string s = e.Error == null ? e.Result : null;

						if (e.Error != null) {
							MessageBox.Show(this, "HTTP error: " + e.Error.Message);
						} else if (s.Length == 0 || s[0] != 'O') {
							MessageBox.Show(this, "Server error: " + s.Substring(Math.Min(2, s.Length)));
						} else {
							foreach (string sLine in s.Split('\n')) {
								if (sLine == null || sLine.Length == 0 || sLine == "O") continue;
								// Each line is split at its first space into GUID and label, e.g.
								// "ab12 Roof SDR" gives Guid "ab12" and Label "Roof SDR". Empty
								// lines, the bare "O" line and lines without a space are skipped.
								string[] sFields = sLine.Split(new char[]{' '}, 2);
								if (sFields.Length != 2) continue;
								ReceiverInfo ri;
								ri.Guid = sFields[0];
								ri.Label = sFields[1];
								lstNodes.Items.Add(ri);
							}

							if (lstNodes.Items.Count == 0)
								MessageBox.Show(this, "No nodes could be found for your account. Please register your receiver on the DraleTor website via the Share your receiver link on the homepage.");
							else
								grpReceiver.Enabled = true;
						}

						grpLogin.Enabled = true;
					}));
			}

			wc.Dispose();
		}

		private void btnFinish_Click(object sender, EventArgs e) {
			if (lstNodes.SelectedIndex == -1) {
				MessageBox.Show(this, "Please select a receiver.");
				return;
			}

			ReceiverInfo ri = (ReceiverInfo)lstNodes.SelectedItem;

			// Written to the current directory under the same relative name the plugin checks at
			// startup. The GUID is URL-escaped.
			System.IO.File.WriteAllLines("URadioServer.cfg", new string[]{"NodeID=" + Uri.EscapeDataString(ri.Guid)});
			if (MessageBox.Show(this, "Configuration complete. Do you want to restart the application to apply the settings?", "DraleTor configuration", MessageBoxButtons.YesNo) == DialogResult.Yes) {
				Application.Restart();
			}
			// The form closes whether or not the restart was accepted.
			this.Close();
		}
	}
}
