// Stand-in for the SDR# host program: a plain ISharpControl that prints each change made to it and plays a tone
// into its audio hooks, and a window that loads the plug-in assembly named on the command line as the host does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace SDRSharp
{
	public class SharpControl : ISharpControl
	{
		const int SampleRate = 48000;
		const int BlockLength = 960;
		const int ToneLevel = 50; // level of the tone that stands in for the signal, in percent of full scale

		long frequency;
		DetectorType detectorType;
		int filterBandwidth;
		bool squelchEnabled;
		int squelchThreshold;
		bool fmStereo;
		int cwShift;
		volatile bool playing;
		readonly List<IRealProcessor> audioHooks = new List<IRealProcessor>();

		static void Print(string change, object value)
		{
			Console.WriteLine("host: {0} {1}", change, value);
		}

		public long Frequency { get { return frequency; } }

		public void SetFrequency(long frequency, bool onlyMoveCenterFrequency)
		{
			this.frequency = frequency;
			Print("Frequency", frequency);
		}

		public DetectorType DetectorType {
			get { return detectorType; }
			set { detectorType = value; Print("DetectorType", value); }
		}

		public int FilterBandwidth {
			get { return filterBandwidth; }
			set { filterBandwidth = value; Print("FilterBandwidth", value); }
		}

		public bool SquelchEnabled {
			get { return squelchEnabled; }
			set { squelchEnabled = value; Print("SquelchEnabled", value); }
		}

		public int SquelchThreshold {
			get { return squelchThreshold; }
			set { squelchThreshold = value; Print("SquelchThreshold", value); }
		}

		public bool FmStereo {
			get { return fmStereo; }
			set { fmStereo = value; Print("FmStereo", value); }
		}

		public int CWShift {
			get { return cwShift; }
			set { cwShift = value; Print("CWShift", value); }
		}

		public bool IsSquelchOpen {
			// Unlike SDR#, which compares the squelch against a measured signal level, this stub
			// compares it against the fixed tone level of 50. With squelch on, a threshold of 50
			// or less counts as open; nothing is open while stopped.
			get { return playing && (!squelchEnabled || squelchThreshold <= ToneLevel); }
		}

		public bool IsPlaying { get { return playing; } }

		/// <summary>
		/// Always empty here, so no RDS text reaches the plug-in, whereas SDR# reports text decoded
		/// from wide FM broadcasts.
		/// </summary>
		public string RdsRadioText { get { return ""; } }

		public void StartRadio()
		{
			if (playing) return;
			playing = true;
			Print("Radio", "started");
			Thread audio = new Thread(PlayTone);
			audio.IsBackground = true;
			audio.Start();
		}

		public void StopRadio()
		{
			playing = false;
			Print("Radio", "stopped");
		}

		public void RegisterStreamHook(object hook, ProcessorType processorType)
		{
			if (processorType == ProcessorType.FilteredAudioOutput)
				lock (audioHooks) audioHooks.Add((IRealProcessor)hook);
		}

		unsafe void PlayTone()
		{
			float[] block = new float[BlockLength];
			for (long n = 0; playing; Thread.Sleep(1000 * BlockLength / SampleRate)) {
				for (int i = 0; i < BlockLength; i++, n++)
					block[i] = (float)(ToneLevel / 100.0 * Math.Sin(2 * Math.PI * 1000 * n / SampleRate));
				lock (audioHooks)
					foreach (IRealProcessor hook in audioHooks)
						if (hook.Enabled) {
							hook.SampleRate = SampleRate;
							fixed (float* buffer = block) hook.Process(buffer, BlockLength);
						}
			}
		}
	}

	static class Host
	{
		[STAThread]
		static void Main(string[] args)
		{
			SharpControl control = new SharpControl();
			List<ISharpPlugin> plugins = new List<ISharpPlugin>();
			Form form = new Form();
			form.Text = "SDR# host stand-in";
			foreach (Type type in Assembly.LoadFrom(args[0]).GetExportedTypes()) {
				if (type.IsAbstract || !typeof(ISharpPlugin).IsAssignableFrom(type)) continue;
				ISharpPlugin plugin = (ISharpPlugin)Activator.CreateInstance(type);
				plugin.Initialize(control);
				plugins.Add(plugin);
				if (!plugin.HasGui) continue;
				GroupBox box = new GroupBox();
				box.Text = plugin.DisplayName;
				box.Dock = DockStyle.Top;
				box.Height = plugin.GuiControl.Height + 20;
				plugin.GuiControl.Dock = DockStyle.Fill;
				box.Controls.Add(plugin.GuiControl);
				form.Controls.Add(box);
			}
			MethodInvoker closePlugins = delegate {
				foreach (ISharpPlugin plugin in plugins) plugin.Close();
			};
			// Mono's Application.Exit from inside a modal dialog leaves the main loop running without its window
			Application.Idle += delegate {
				if (!form.IsDisposed) return;
				closePlugins();
				Environment.Exit(0);
			};
			Application.Run(form);
			closePlugins();
		}
	}
}
