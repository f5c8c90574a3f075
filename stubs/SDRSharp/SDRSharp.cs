// Stand-in for the SDR# host program's plug-in interfaces (SDRSharp.Common, SDRSharp.Radio):
// only the types and members that the plug-in in src/ uses.
using System.Windows.Forms;
using SDRSharp.Radio;

namespace SDRSharp.Common
{
	public interface ISharpPlugin
	{
		string DisplayName { get; }
		bool HasGui { get; }
		UserControl GuiControl { get; }
		void Initialize(ISharpControl control);
		void Close();
	}

	public interface ISharpControl
	{
		void SetFrequency(long frequency, bool onlyMoveCenterFrequency);
		DetectorType DetectorType { get; set; }
		int FilterBandwidth { get; set; }
		bool SquelchEnabled { get; set; }
		int SquelchThreshold { get; set; }
		bool FmStereo { get; set; }
		int CWShift { get; set; }
		bool IsSquelchOpen { get; }
		bool IsPlaying { get; }
		string RdsRadioText { get; }
		void StartRadio();
		void StopRadio();
		void RegisterStreamHook(object hook, ProcessorType processorType);
	}
}

namespace SDRSharp.Radio
{
	public enum DetectorType { NFM, WFM, AM, DSB, LSB, USB, CW, FM }

	public enum ProcessorType { FilteredAudioOutput }

	public interface IBaseProcessor
	{
		bool Enabled { get; set; }
	}

	public interface IStreamProcessor : IBaseProcessor
	{
		double SampleRate { set; }
	}

	public unsafe interface IRealProcessor : IStreamProcessor
	{
		void Process(float* buffer, int length);
	}
}
