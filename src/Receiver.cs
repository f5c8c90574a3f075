/*
 * Adapts the host's radio control to the server's receiver interface, exposing fixed mode and
 * filter lists and an audio recorder. Tuning maps numeric mode codes to detector types and clamps
 * the filter width per mode. The last mode, filter and squelch are cached so that later partial
 * tuning requests keep them. Radio text and mode-list change events accept subscribers but never
 * raise.
 */
using System;
using URadioServer;
using URadioServer.Radio;
using SDRSharp.Radio;
using SDRSharp.Common;

namespace URadioServer.SDRSharp {

	internal partial class Receiver: IReceiver, IPlugin, IHasAudioRecorder
	{
		// capabilities
		private static readonly byte[] availableFilters = { 3, 6, 15, 50, 180 };
		private static readonly byte[] availableModes = { 1, 2, 3, 4, 5, 6, 7, 8 };

		Plugin plugin;
		ISharpControl control;
		AudioHandler audiosource;
		byte rmode = 0;
		byte rfilter = 0;
		byte rsquelch = 0;		

		public Receiver(Plugin plugin, ISharpControl control, AudioHandler audiosource)
		{
			this.plugin = plugin;
			this.control = control;
			this.audiosource = audiosource;
		}
		
		#region IReceiver Members
		
		byte[] IReceiver.AvailableFilters { get { return availableFilters; } }
		byte[] IReceiver.AvailableModes { get { return availableModes; } }

		event EventHandler<AvailableModesChangedEventArgs> IReceiver.AvailableModesChanged
		{
			add { }
			remove { }
		}

		private ReceiverCapabilities receiverCapabilities;
		ReceiverCapabilities IReceiver.Capabilities
		{ 
			get { return receiverCapabilities; } 
		}

		Result IReceiver.ChangeRadioText()
		{
			return Result.Failed;
		}

		void IReceiver.Configure(ISettingsCollection Config)
		{
		}

		Result IReceiver.GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			// Signal is left as the caller passed it; only squelch and playing state are reported.
			SquelchOpen = control.IsSquelchOpen;
			Online = control.IsPlaying;
			return Result.Ok;
		}

		void IReceiver.Open() {
			control.StartRadio();
		}

		void IReceiver.Close() {
			// Leaves the radio running while the plugin itself is closing.
			if (!plugin.IsClosing) control.StopRadio();
		}

		string IReceiver.RadioText { get { return control.RdsRadioText; } }

		event EventHandler<RadioTextChangedEventArgs> IReceiver.RadioTextChanged
		{
			add { }
			remove { }
		}

		public Result SetOption(ReceiverOptions Option, ref byte Value)
		{
            switch (Option) {
                case ReceiverOptions.Squelch :
                    // A value of 0 turns squelch off. Other values scale 0..255 to a 0..100
                    // threshold, e.g. 128*100/255 = 50 in integer math. The raw value is kept so
                    // SetTuning can reapply it.
                    control.SquelchEnabled = Value != 0;
                    control.SquelchThreshold=Value*100/255;
                    rsquelch=Value;
                    return Result.Ok;
                case ReceiverOptions.CWTone :

                    control.CWShift=Value;

                    return Result.Ok;
                case ReceiverOptions.FMStereo :
                    // Values above 1 are written back as 1 through the ref argument.
                    if (Value>1) Value=1;
                    if (Value==0) 
                    {
                        control.FmStereo=false;
                    }
                    else 
                    {
                        control.FmStereo=true;
                    } 

                    return Result.Ok; 
                case ReceiverOptions.Volume : //set vol of decoded audio
                    audiosource.SetVolume(Value);
                    return Result.Ok;
                default : return Result.Failed;
            }
		}
		
		Result IReceiver.SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			// A zero frequency, mode or filter means "leave unchanged".
			if (frequency != 0)
				control.SetFrequency((long)frequency, false);
			if ((mode != 0)||(filter != 0)) {
				// An unknown code such as 9 changes neither the detector nor rmode, yet still
				// triggers the squelch reapply below.
				switch (mode) {
					case 1: //usb
						control.DetectorType=DetectorType.USB;
                        rmode=mode;
						break;
					case 2: //lsb
						control.DetectorType=DetectorType.LSB;
                        rmode=mode;
						break;
					case 3: //am
						control.DetectorType=DetectorType.AM;
                        rmode=mode;
						break;
				    case 4: //cw
						control.DetectorType=DetectorType.CW;
                        rmode=mode;
						break;
					case 5: //nfm
						control.DetectorType=DetectorType.NFM;
                        rmode=mode;
						break;
					case 6: //wfm
						control.DetectorType=DetectorType.WFM;
                        rmode=mode;
						break;
					case 7: //fm
						control.DetectorType=DetectorType.FM;
                        rmode=mode;
						break;
					case 8: //dsb
						control.DetectorType=DetectorType.DSB;
                        rmode=mode;
						break;
				}
                // Squelch is reapplied after each mode request, presumably because a detector
                // change can reset it; this uses the cached raw value.
                if (mode!=0) SetOption(ReceiverOptions.Squelch, ref rsquelch); //Squelch, Variable
                // The effective mode is returned to the caller through the ref argument.
                mode=rmode;
                // The filter is in kHz with a floor of 10 and per-mode caps for the cached mode.
                // Example: NFM (5) with 20 becomes 15, giving 15000 Hz; AM (3) with 0 and no
                // cached filter becomes 10. With rmode still 0, no cap applies.
                if (filter==0) filter=rfilter;
                if (filter<10) filter=10;
                if ((rmode==6)&&(filter>250)) filter=250;
                if ((rmode==6)&&(filter==230)) filter=180;
                if ((rmode==4)|| (rmode==5))
                {
                    if (filter> 16) filter=15;
                }
                if ((rmode==1)||(rmode==2)||(rmode==3)||(rmode==7)||(rmode==8))
                {
                    if (filter> 32) filter=32;
                }
                control.FilterBandwidth=filter *1000;
                rfilter=filter;
			}
			return Result.Ok;
		}
		
		#endregion
		
		
		// IHasAudioRecorder
		
		AudioRecorder IHasAudioRecorder.AudioRecorder
		{
			get { return audiosource; }
		}
	}
}
