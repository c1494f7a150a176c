using System;
using System.Windows;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace BRIVERIAMiraCast.Control
{
    /// <summary>
    /// The borderless window that libvlc draws the Miracast stream into. It is kept 10 px inside
    /// the frame window in normal size and covers the primary screen in full screen.
    /// </summary>
    public class ControlPanelWindow : Window
    {
        public Window _MainWindow;
        private IntPtr _handle;
        private LibVLC _libVlc;
        private MediaPlayer _player;

        public ControlPanelWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = System.Windows.Media.Brushes.Black;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _handle = new WindowInteropHelper(this).Handle;
        }

        /// <summary>
        /// Plays the RTP stream that the source sends to the announced port. Called from the RTSP
        /// thread, so it touches no WPF object; libvlc is loaded on the first call.
        /// </summary>
        public void VlcPlay()
        {
            if (_player == null)
            {
                Core.Initialize();
                _libVlc = new LibVLC();
                _player = new MediaPlayer(_libVlc) { Hwnd = _handle };
            }
            using (var media = new Media(_libVlc, "rtp://@:" + RTSPCommunication.RtpPort, FromType.FromLocation))
                _player.Play(media);
        }

        public void VlcStop()
        {
            if (_player != null)
                _player.Stop();
        }

        public void VlcFullScreen()
        {
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
        }

        public void VlcNormalScreen()
        {
            Width = 804;
            Height = 604;
            Left = _MainWindow.Left + 10;
            Top = _MainWindow.Top + 10;
        }
    }
}
