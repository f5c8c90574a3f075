using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using SDRSharp;
using SDRSharp.Radio;
using URadioServer.Radio;
using Xunit;

namespace URadioServer.SDRSharp.Tests
{
	public class JobTests
	{
		[Fact]
		public void PanelShowsNotAssociatedWithoutConfiguration()
		{
			// btnAssociateNode.Visible only reads true while the form holding it is shown, which
			// is why the window is shown before the asserts.
			File.Delete("URadioServer.cfg");
			Plugin plugin = new Plugin();
			plugin.Initialize(new SharpControl());
			using (Form window = new Form()) {
				window.Controls.Add(plugin.GuiControl);
				window.Show();
				Assert.Equal("Not associated", Ui.Find(plugin.GuiControl, "lblStatus").Text);
				Assert.True(Ui.Find(plugin.GuiControl, "btnAssociateNode").Visible);
				Assert.Equal("Not running", plugin.StatusString);
			}
		}

		static int webApiPort;
		/// <summary>
		/// Set by the certificate callback, which only runs for a TLS handshake, so true shows the
		/// login went out as https through CONNECT.
		/// </summary>
		static bool loginWentOverTls;

		// logs in through the web API stand-in, reached as the proxy, whose own certificate alone is trusted here;
		// hands back the message shown, if any
		static string LogIn(frmSetup setup, string user, string password)
		{
			if (webApiPort == 0) {
				// Port 0 lets the system pick a free loopback port. The probe is stopped so
				// WebApi.Program.Main can bind that port, and the thread is a background one so
				// its endless accept loop does not keep the process alive.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				webApiPort = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Thread webApi = new Thread(delegate() { WebApi.Program.Main(new string[] { webApiPort.ToString(), "accounts.txt" }); });
				webApi.IsBackground = true;
				webApi.Start();
				WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", webApiPort);
				X509Certificate webApiCertificate = new X509Certificate("webapi.pfx", "");
				ServicePointManager.ServerCertificateValidationCallback = delegate(object request, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
					loginWentOverTls = true;
					return certificate.GetCertHashString() == webApiCertificate.GetCertHashString();
				};
			}
			setup.Show();
			Ui.Find(setup, "txtLoginUsername").Text = user;
			Ui.Find(setup, "txtLoginPassword").Text = password;
			// Armed before the click, because a message box raised by the login would block inside
			// PerformClick until the timer closes it.
			Func<string> message = Ui.AnswerNextMessageBox();
			((Button)Ui.Find(setup, "btnLogin")).PerformClick();
			// The test takes grpLogin being enabled as the login having finished, pumping messages
			// meanwhile so the dialog's events run.
			Ui.PumpUntil(delegate { return Ui.Find(setup, "grpLogin").Enabled; });
			// Null when no message box came up, which the successful login expects.
			return message();
		}

		[Fact]
		public void SetupListsNodesAndWritesEscapedNodeId()
		{
			File.Delete("URadioServer.cfg");
			using (frmSetup setup = new frmSetup()) {
				Assert.Null(LogIn(setup, "alice", "secret"));
				Assert.True(loginWentOverTls);
				ListBox nodes = (ListBox)Ui.Find(setup, "lstNodes");
				Assert.Equal(new string[] { "Alice's receiver, 40 m", "Alice's second receiver" }, new string[] { nodes.Items[0].ToString(), nodes.Items[1].ToString() });
				nodes.SelectedIndex = 0;
				// Finish is expected to show a message box starting with "Configuration
				// complete."; the helper closes it so PerformClick returns.
				Func<string> question = Ui.AnswerNextMessageBox();
				((Button)Ui.Find(setup, "btnFinish")).PerformClick();
				Assert.StartsWith("Configuration complete.", question());
			}
			// Read after the dialog is disposed, the file must hold only the chosen node's id in
			// escaped form, the same line the Hub helper writes; deleting it keeps later tests
			// from starting associated.
			Assert.Equal("NodeID=5f0c-21%2Fa", File.ReadAllText("URadioServer.cfg").Trim());
			File.Delete("URadioServer.cfg");
		}

		[Fact]
		public void SetupShowsServerErrorForWrongPassword()
		{
			using (frmSetup setup = new frmSetup()) {
				Assert.Equal("Server error: Wrong user name or password", LogIn(setup, "alice", "wrong"));
				Assert.False(Ui.Find(setup, "grpReceiver").Enabled);
			}
		}

		[Fact]
		public void ServerStatusFollowsAndStopsOnClose()
		{
			using (Hub hub = new Hub()) {
				// With a NodeID line present the server stub reports the hub as connected, and the
				// label is expected to follow the server status once the receiver is up.
				Ui.PumpUntil(delegate { return hub.Status == "Connected to hub, online"; });
				// There is no pumping after Close, so the label must already show the stopped
				// state when Close returns.
				hub.Plugin.Close();
				Assert.Equal("Not connected to hub, stopped", hub.Status);
			}
		}

		[Fact]
		public void TuneLineSetsHostAndHandsBackModeAndFilter()
		{
			using (Hub hub = new Hub()) {
				// The stub prints what SetTuning leaves in its ref arguments: 180 fits the mode
				// and comes back unchanged, and the host is expected to get 180 × 1000 = 180000 as
				// bandwidth and WFM for mode 6.
				Assert.Equal("tune Ok, frequency 7100000, mode 6, filter 180", hub.Send("tune 7100000 6 180"));
				Assert.Equal(7100000, hub.Control.Frequency);
				Assert.Equal(DetectorType.WFM, hub.Control.DetectorType);
				Assert.Equal(180000, hub.Control.FilterBandwidth);
			}
		}

		[Fact]
		public void OptionLinesSetHostOrFail()
		{
			using (Hub hub = new Hub()) {
				// Squelch 128 must enable the host squelch at threshold 50; RuleTests expects 255
				// to give 100.
				Assert.Equal("option Squelch Ok, value 128", hub.Send("option Squelch 128"));
				Assert.True(hub.Control.SquelchEnabled);
				Assert.Equal(50, hub.Control.SquelchThreshold);
				// A nonzero FMStereo value comes back as 1.
				Assert.Equal("option FMStereo Ok, value 1", hub.Send("option FMStereo 5"));
				Assert.True(hub.Control.FmStereo);
				// Enum.Parse accepts the number 9 though no option has it, so the option prints as
				// 9, and the receiver must refuse it with Failed.
				Assert.Equal("option 9 Failed, value 1", hub.Send("option 9 1"));
			}
		}

		[Fact]
		public void OpenPlaysAndRecordsAudioUntilClose()
		{
			using (Hub hub = new Hub()) {
				// After open, the host tone thread's blocks must reach the recorder; the loop
				// waits until the status line counts some audio bytes.
				hub.Send("open");
				Assert.True(hub.Control.IsPlaying);
				Ui.PumpUntil(delegate { return !hub.Send("status").EndsWith("audio bytes 0"); });
				// The host squelch was never enabled here, so the host's IsSquelchOpen is true
				// while playing.
				Assert.StartsWith("status Ok, online True, squelch open True", hub.Send("status"));
				hub.Send("close");
				Assert.False(hub.Control.IsPlaying);
				byte[] pcm = File.ReadAllBytes(AudioRecorder.FileName);
				// Each host block is 960 samples, and at 2 bytes a sample that is 1920 bytes, so
				// the file is expected to hold whole blocks only.
				Assert.Equal(0, pcm.Length % 1920);
				// Byte offset 2 is sample 1 and offset 50 is sample 25. At 1000 Hz and 48000
				// samples a second a cycle spans 48 samples, so sample 1 lies in the positive half
				// and sample 25 in the negative half, and both are expected at the ends of the
				// 16-bit range.
				Assert.Equal(32767, BitConverter.ToInt16(pcm, 2));
				Assert.Equal(-32768, BitConverter.ToInt16(pcm, 50));
			}
		}

		[Fact]
		public void ExitLineClosesTheApplication()
		{
			using (Hub hub = new Hub()) {
				CloseReason reason = CloseReason.None;
				// Send returns only after the stub has called frontend.Exit and printed its
				// answer, so the close reason is already recorded by then.
				hub.Window.FormClosing += delegate(object sender, FormClosingEventArgs e) { reason = e.CloseReason; };
				Assert.Equal("exit", hub.Send("exit"));
				// ApplicationExitCall shows the window closed through Application.Exit, not
				// through being disposed.
				Assert.Equal(CloseReason.ApplicationExitCall, reason);
			}
		}
	}
}
