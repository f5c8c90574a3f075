// Stand-in for the radio server library's receiver types (URadioServer.Radio): only what the plug-in in src/ uses.
// AudioRecorder appends the PCM it is handed to URadioServer.raw in the working directory while Activate is set.
using System;
using System.IO;
using System.Threading;

namespace URadioServer.Radio
{
	public enum Result { Ok, Failed }

	public enum ReceiverOptions { Squelch = 1, CWTone, FMStereo, Volume }

	public enum ReceiverCapabilities { None = 0 }

	public class AvailableModesChangedEventArgs : EventArgs { }

	public class RadioTextChangedEventArgs : EventArgs { }

	public interface IPlugin { }

	public interface IReceiver
	{
		byte[] AvailableFilters { get; }
		byte[] AvailableModes { get; }
		event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		ReceiverCapabilities Capabilities { get; }
		Result ChangeRadioText();
		void Configure(ISettingsCollection Config);
		Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal);
		void Open();
		void Close();
		string RadioText { get; }
		event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
		Result SetOption(ReceiverOptions Option, ref byte Value);
		Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter);
	}

	public interface IHasAudioRecorder
	{
		AudioRecorder AudioRecorder { get; }
	}

	public class AudioRecorder
	{
		public const string FileName = "URadioServer.raw";

		long bytesRead;

		public int Channels { get; set; }
		public int SampleRate { get; set; }
		public bool Activate { get; set; }

		public long BytesRead {
			get { return Interlocked.Read(ref bytesRead); }
		}

		public void DataRead(byte[] buffer, int length)
		{
			if (!Activate) return;
			using (FileStream file = new FileStream(FileName, FileMode.Append))
				file.Write(buffer, 0, length);
			Interlocked.Add(ref bytesRead, length);
		}

		public virtual void Close()
		{
		}
	}
}
