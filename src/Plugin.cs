/*
 * Plugin entry point: the host calls Initialize, which either starts the server or asks the user
 * to run setup. Starting subscribes the receiver factory, registers the audio hook on filtered
 * audio output and runs the server loop on its own thread. The server calls back through the
 * frontend interface for status, exit and restart, and the status text is built from the server's
 * hub flag and numeric status code.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using URadioServer;
using URadioServer.Radio;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace URadioServer.SDRSharp {
    public class Plugin : ISharpPlugin, IServerFrontend {

        ISharpControl control;
        ControlPanel controlPanel;
        ServerManager server;
        AudioHandler audiohandler;

        public bool IsClosing { get; private set; }

        public string DisplayName {
            get { return "DraleTor URadioServer"; }
        }

        public bool HasGui {
            get { return true; }
        }

        public UserControl GuiControl {
            get { return controlPanel; }
        }

        public void Initialize(ISharpControl control) {
            this.control = control;
            controlPanel = new ControlPanel(this);
            // The relative config file written by the setup dialog decides between starting now
            // and offering association.
            if (File.Exists("URadioServer.cfg")) {
                StartPlugin();
                return;
            }
            controlPanel.ShowAssociateButton();
        }

        internal void StartPlugin() {
            // Returns early on a second call and after Close, so only one server and one audio
            // hook exist.
            if (server != null || IsClosing) return;
            server = new ServerManager();
            server.OnGetReceiver += OnGetReceiver;
            audiohandler = new AudioHandler();
            control.RegisterStreamHook(audiohandler, ProcessorType.FilteredAudioOutput);
            new Thread(ThreadProc).Start();
        }

        void ThreadProc(object state) {
            server.Run(this);
        }

        void OnGetReceiver(IServerManager server, uint id, string type, ISettingsCollection configuration, ref IReceiver receiver) {
            if (type == "SDRSharp") {
                // Only the "SDRSharp" receiver type is served; other types leave the ref argument
                // as the server passed it.
                receiver = new Receiver(this, control, audiohandler);
            }
        }

        public void Close() {
            // Set before shutdown so Receiver.Close sees it and does not stop the radio while the
            // host is closing.
            IsClosing = true;
            if (server != null) server.CompleteShutdown();
        }

        public string StatusString {
            get {
                if (server == null) return "Not running";

                string status;
                // Example: hub connected with status 1 gives "Connected to hub, online"; unmapped
                // codes end in "unknown".
                if (((IServerManager)server).HubConnected)
                    status = "Connected to hub, ";
                else
                    status = "Not connected to hub, ";

                switch (((IServerManager)server).Status) {
                    case 0: status += "offline"; break;
                    case 1: status += "online"; break;
                    case 10: status += "starting..."; break;
                    case 11: status += "stopped"; break;
                    case 12: status += "error"; break;
                    case 13: status += "receiver offline"; break;
                    default: status += "unknown"; break;
                }
                return status;
            }
        }

        void IServerFrontend.Exit() {
            Application.Exit();
        }

        void IServerFrontend.Restart(bool emergency) {
            // The emergency flag is ignored; both cases restart the application.
            Application.Restart();
        }

        void IServerFrontend.StatusChanged() {
            if (controlPanel != null) controlPanel.OnStatusChanged();
        }

        ServerFrontendType IServerFrontend.Type {
            get { return ServerFrontendType.Plugin; }
        }
    }
}
