// Stand-in for the radio server library's ServerManager (URadioServer). The hub connection and streaming are not
// rebuilt: lines on standard input stand in for the hub and its listeners, each answered with one line on standard output.
using System;
using System.IO;
using System.Threading;
using URadioServer.Radio;

namespace URadioServer
{
	public enum ServerFrontendType { Plugin }

	public interface ISettingsCollection { }

	public interface IServerFrontend
	{
		void Exit();
		void Restart(bool emergency);
		void StatusChanged();
		ServerFrontendType Type { get; }
	}

	public interface IServerManager
	{
		bool HubConnected { get; }
		int Status { get; }
	}

	public delegate void GetReceiverHandler(IServerManager server, uint id, string type, ISettingsCollection configuration, ref IReceiver receiver);

	public class ServerManager : IServerManager
	{
		const string Usage = "usage: open | close | tune FREQUENCY MODE FILTER | option NAME-or-NUMBER VALUE | status | exit | restart";

		readonly ManualResetEvent shutdown = new ManualResetEvent(false);
		IServerFrontend frontend;
		IReceiver receiver;
		bool hubConnected;
		int status;

		public event GetReceiverHandler OnGetReceiver;

		bool IServerManager.HubConnected { get { return hubConnected; } }

		int IServerManager.Status { get { return status; } }

		void SetStatus(int value)
		{
			status = value;
			if (frontend != null) frontend.StatusChanged();
		}

		public void Run(IServerFrontend frontend)
		{
			this.frontend = frontend;
			SetStatus(10);
			foreach (string line in File.ReadAllLines("URadioServer.cfg"))
				if (line.StartsWith("NodeID=")) hubConnected = line.Length > 7;
			if (OnGetReceiver != null) OnGetReceiver(this, 1, "SDRSharp", null, ref receiver);
			if (receiver == null) {
				SetStatus(13);
			} else {
				Console.WriteLine("server: modes {0}, filters {1}", string.Join(" ", receiver.AvailableModes), string.Join(" ", receiver.AvailableFilters));
				SetStatus(1);
				Thread hub = new Thread(ReadHub);
				hub.IsBackground = true;
				hub.Start();
			}
			shutdown.WaitOne();
		}

		public void CompleteShutdown()
		{
			if (receiver != null) receiver.Close();
			hubConnected = false;
			SetStatus(11);
			shutdown.Set();
		}

		void ReadHub()
		{
			TextReader input = Console.In;
			for (string line; (line = input.ReadLine()) != null; ) {
				try {
					Console.WriteLine("server: " + Hub(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
				} catch (Exception e) {
					Console.WriteLine("server: {0} {1}", e.Message, Usage);
				}
			}
		}

		string Hub(string[] words)
		{
			AudioRecorder recorder = ((IHasAudioRecorder)receiver).AudioRecorder;
			Result result;
			switch (words.Length == 0 ? "" : words[0]) {
				case "open":
					receiver.Open();
					recorder.Activate = true;
					return "open";
				case "close":
					recorder.Activate = false;
					recorder.Close();
					receiver.Close();
					return "closed";
				case "tune":
					if (words.Length != 4) break;
					ulong frequency = ulong.Parse(words[1]);
					byte mode = byte.Parse(words[2]), filter = byte.Parse(words[3]);
					result = receiver.SetTuning(ref frequency, ref mode, ref filter);
					return string.Format("tune {0}, frequency {1}, mode {2}, filter {3}", result, frequency, mode, filter);
				case "option":
					if (words.Length != 3) break;
					ReceiverOptions option = (ReceiverOptions)Enum.Parse(typeof(ReceiverOptions), words[1], true);
					byte value = byte.Parse(words[2]);
					result = receiver.SetOption(option, ref value);
					return string.Format("option {0} {1}, value {2}", option, result, value);
				case "status":
					bool online = false, squelchOpen = false;
					byte signal = 0;
					result = receiver.GetStatus(ref online, ref squelchOpen, ref signal);
					return string.Format("status {0}, online {1}, squelch open {2}, signal {3}, radio text \"{4}\", audio bytes {5}",
						result, online, squelchOpen, signal, receiver.RadioText, recorder.BytesRead);
				case "exit":
					frontend.Exit();
					return "exit";
				case "restart":
					frontend.Restart(false);
					return "restart";
			}
			return Usage;
		}
	}
}
