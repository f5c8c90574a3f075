/*
 * Converts each block of float audio samples into 16-bit little-endian PCM bytes, scaled by a
 * volume factor and clamped, and passes them to the recorder base through DataRead. The byte
 * buffer is kept between calls and rebuilt only when the block length changes.
 */
using System;
using URadioServer;
using URadioServer.Radio;
using SDRSharp.Radio;

namespace URadioServer.SDRSharp
{
	internal class AudioHandler : AudioRecorder, IRealProcessor
	{
		private float volume = 100000; //This is a factor : (1/1000) on UI side
		private byte[] bytesbuffer; 
		
		
		public  AudioHandler() 
		{
			base.Channels = 2;
		}
		
		public override void Close()
		{
			bytesbuffer = null;
		}
		
		unsafe void IRealProcessor.Process(float* buffer, int length)
		{
			float vol = volume*32767;
			byte[] buf = bytesbuffer;
			if ((buf == null) || (buf.Length != length*2))
				bytesbuffer = buf = new byte[length*2];
			for (int i=0; i<length; i++) {
				// Scale is volume*32767, so the default of 100000 maps a sample of 0.000005 to
				// 16383 (the cast truncates toward zero). Anything beyond ±32768 is clamped before
				// the cast so it cannot wrap around.
				short aSample = (short)Math.Min(Math.Max(buffer[i]*vol,-32768),32767);
				buf[i*2] = (byte)(aSample);
				buf[i*2+1] = (byte)(aSample >> 8);
			}
			base.DataRead(buf, buf.Length);
		}
		
		bool IBaseProcessor.Enabled 
		{
			get { return Activate; }
			set { }
		}
		
		double IStreamProcessor.SampleRate
		{
			set { base.SampleRate=(int)value; }
		}
		
		public void SetVolume(int value)
		{
			volume=value*1000;
		}
			
	}
}
