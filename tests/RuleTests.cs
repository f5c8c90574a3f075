using System.IO;
using SDRSharp;
using SDRSharp.Radio;
using URadioServer.Radio;
using Xunit;

namespace URadioServer.SDRSharp.Tests
{
	public class RuleTests
	{
		readonly SharpControl control = new SharpControl();
		readonly AudioHandler audio = new AudioHandler();
		readonly Plugin plugin = new Plugin();
		readonly IReceiver receiver;

		public RuleTests()
		{
			receiver = new Receiver(plugin, control, audio);
		}

		byte[] Tune(byte mode, byte filter)
		{
			// The frequency stays 0, as these tests look only at mode and filter.
			ulong frequency = 0;
			Assert.Equal(Result.Ok, receiver.SetTuning(ref frequency, ref mode, ref filter));
			return new byte[] { mode, filter };
		}

		[Theory]
		[InlineData(6, 255, 250)]
		[InlineData(4, 50, 15)]
		[InlineData(1, 50, 32)]
		[InlineData(3, 5, 10)]
		public void TuningLimitsTheFilterByMode(byte mode, byte filter, byte limited)
		{
			Assert.Equal(new byte[] { mode, limited }, Tune(mode, filter));
			Assert.Equal(limited * 1000, control.FilterBandwidth);
		}

		[Fact]
		public void TuningKeepsTheLastModeAndFilterAndReappliesTheSquelch()
		{
			// Trace: squelch 255 is stored, then mode 4 with filter 12 is tuned. With the host
			// squelch switched off by hand, 0 and 0 come back as 0 and 0. Then 0 with 20 keeps
			// mode 4 and caps 20 at 15 without turning the squelch on. Finally 7 with 0 keeps
			// filter 15, selects FM and sets the stored squelch again at threshold 100.
			byte squelch = 255;
			receiver.SetOption(ReceiverOptions.Squelch, ref squelch);
			Tune(4, 12);
			control.SquelchEnabled = false;
			Assert.Equal(new byte[] { 0, 0 }, Tune(0, 0));
			Assert.Equal(new byte[] { 4, 15 }, Tune(0, 20));
			Assert.False(control.SquelchEnabled);
			Assert.Equal(new byte[] { 7, 15 }, Tune(7, 0));
			Assert.Equal(DetectorType.FM, control.DetectorType);
			Assert.True(control.SquelchEnabled);
			Assert.Equal(100, control.SquelchThreshold);
		}

		[Fact]
		public void OptionsSwitchOffAndSetTheCwTone()
		{
			byte value = 0;
			// Both start switched on so that value 0 is seen to turn them off; the CWTone value is
			// expected in CWShift unchanged.
			control.SquelchEnabled = control.FmStereo = true;
			Assert.Equal(Result.Ok, receiver.SetOption(ReceiverOptions.Squelch, ref value));
			Assert.Equal(Result.Ok, receiver.SetOption(ReceiverOptions.FMStereo, ref value));
			Assert.False(control.SquelchEnabled || control.FmStereo);
			value = 7;
			Assert.Equal(Result.Ok, receiver.SetOption(ReceiverOptions.CWTone, ref value));
			Assert.Equal(7, control.CWShift);
		}

		[Fact]
		public unsafe void AudioBecomesClamped16BitPcmScaledByTheVolume()
		{
			IRealProcessor processor = audio;
			// The volume is set while the handler is inactive, and Enabled is expected to follow
			// audio.Activate, which the host stub checks before each Process call.
			byte volume = 1;
			Assert.Equal(Result.Ok, receiver.SetOption(ReceiverOptions.Volume, ref volume));
			Assert.False(processor.Enabled);
			audio.Activate = true;
			Assert.True(processor.Enabled);
			// The file is deleted first, so the expected bytes are only those of this one
			// four-sample block.
			File.Delete(AudioRecorder.FileName);
			float[] samples = { 1e-5f, -1e-5f, 1f, -1f };
			fixed (float* buffer = samples) processor.Process(buffer, samples.Length);
			byte[] pcm = File.ReadAllBytes(AudioRecorder.FileName);
			Assert.Equal(new byte[] { 0x47, 0x01, 0xb9, 0xfe, 0xff, 0x7f, 0x00, 0x80 }, pcm);
		}

		[Fact]
		public void ClosingWhileThePluginClosesLeavesTheRadioPlaying()
		{
			// The test expects Close after the plug-in has closed to leave the radio playing, so
			// the radio is stopped by hand to end the tone thread.
			receiver.Open();
			plugin.Close();
			receiver.Close();
			Assert.True(control.IsPlaying);
			control.StopRadio();
		}
	}
}
