/*
 * Holds helpers the UI tests share. They pump WinForms messages on the test thread until a
 * condition holds, find controls by name and close the next message box. Hub runs the plug-in with
 * standard input and output redirected, so lines can be sent to the server stub and its answers
 * read back. Parallel runs are switched off for the assembly because tests share Console,
 * URadioServer.cfg, the recording file and static network settings.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SDRSharp;
using URadioServer.Radio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace URadioServer.SDRSharp.Tests
{
	static class Ui
	{
		public static void PumpUntil(Func<bool> condition)
		{
			// Twenty seconds at most: the assertion fails the test instead of letting it hang.
			// DoEvents runs timers, handlers and cross-thread invokes on this thread, which
			// created the forms.
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!condition()) {
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static Control Find(Control parent, string name)
		{
			// Searches all descendants; a name that is not found throws at the [0] index rather
			// than giving null.
			return parent.Controls.Find(name, true)[0];
		}

		// closes the next message box (Mono's MessageBoxForm) and hands back its text
		public static Func<string> AnswerNextMessageBox()
		{
			string text = null;
			// A WinForms timer ticks on the UI thread, also while a modal message box runs its own
			// loop, which lets it close a box that blocks the caller.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				foreach (Form form in Application.OpenForms) {
					// Message boxes are told apart by the private msgbox_text field; forms without
					// it are skipped and the timer keeps waiting.
					FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (field == null) continue;
					timer.Dispose();
					text = (string)field.GetValue(form);
					form.Close();
					return;
				}
			};
			timer.Start();
			// Calling the result stops the search and gives null if no box was found by then.
			return delegate { timer.Dispose(); return text; };
		}
	}

	// The plug-in started by the host with URadioServer.cfg present; standard input and output stand in for the hub.
	class Hub : TextReader
	{
		/// <summary>
		/// Lines queued by Send. ReadLine blocks on them until one arrives or adding is completed,
		/// when it returns null and the server stub's reading loop ends.
		/// </summary>
		readonly BlockingCollection<string> lines = new BlockingCollection<string>();
		readonly StringWriter output = new StringWriter();
		readonly TextReader oldIn = Console.In;
		readonly TextWriter oldOut = Console.Out;
		public readonly SharpControl Control = new SharpControl();
		public readonly Plugin Plugin = new Plugin();
		public readonly Form Window = new Form();

		public Hub()
		{
			// The NodeID line makes the server stub report the hub as connected; deleting the
			// recording file means each test reads only its own audio.
			File.WriteAllText("URadioServer.cfg", "NodeID=5f0c-21%2Fa\r\n");
			File.Delete(AudioRecorder.FileName);
			// Console is redirected before the plug-in is initialized, since the server stub's
			// reader thread takes Console.In when it starts and writes its answers to Console.Out.
			Console.SetIn(this);
			Console.SetOut(output);
			Plugin.Initialize(Control);
			Window.Controls.Add(Plugin.GuiControl);
			Window.Show();
			// More than one piece means the first "server: " line, the modes and filters, has been
			// printed, so the receiver is up.
			Ui.PumpUntil(delegate { return Answers().Length > 1; });
		}

		public string Status {
			get { return Ui.Find(Plugin.GuiControl, "lblStatus").Text; }
		}

		public override string ReadLine()
		{
			string line;
			return lines.TryTake(out line, Timeout.Infinite) ? line : null;
		}

		string[] Answers()
		{
			// Piece 0 is whatever came before the first "server: "; piece k is the k-th answer.
			lock (Console.Out) return output.ToString().Split(new string[] { "server: " }, StringSplitOptions.None);
		}

		public string Send(string line)
		{
			// Counting before the line is queued picks out the answer this line causes; only the
			// first line of it is returned, trimmed of line-end characters.
			int answered = Answers().Length;
			lines.Add(line);
			Ui.PumpUntil(delegate { return Answers().Length > answered; });
			return Answers()[answered].Split('\n')[0].Trim();
		}

		protected override void Dispose(bool disposing)
		{
			// The plug-in closes before input is completed. Console is then restored and the
			// configuration deleted, so the next test starts clean.
			Plugin.Close();
			lines.CompleteAdding();
			Window.Dispose();
			Console.SetIn(oldIn);
			Console.SetOut(oldOut);
			File.Delete("URadioServer.cfg");
			base.Dispose(disposing);
		}
	}
}
