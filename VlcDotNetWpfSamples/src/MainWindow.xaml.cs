/*
 * Runs a Miracast receiver window that polls a registry power switch once a second, starts or
 * stops Wi-Fi Display broadcasting on a worker thread, and shows a separate ControlPanelWindow
 * (MyVlcPlayer) that plays the stream. Library callbacks (WFDBroadcast, RTSPCommunication) never
 * touch the UI directly: they set the shared flags PopupFlag, DisplayFlag and CloseMiracastFlag,
 * and IniTimer_Elapsed acts on them on the UI thread. A Provision event blocks its calling thread
 * on the static ManualResetEvent until that tick has asked the user and released it. Full-screen
 * and normal layout are mirrored to another window through registered window messages and
 * persisted in the registry value MiracastFullScreen.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiracastLib;
using System.Windows.Threading;
using CommonFolder = BRIVERIA.DT.CommonFolder;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using BRIVERIAMiraCast.Control;
using MatrixAdminController;
using System.Text;
using BRIVERIAMiraCast;
using Microsoft.Win32;


namespace Vlc.DotNet.Wpf.Samples
{
    public partial class MainWindow : Window
    {
        #region Parameter
        /// <summary>
        /// Delegate for the native sink start call in Start; CallBack1 has the matching signature.
        /// </summary>
        private MiracastLib.Class1.WFDDisplaySinkStartCallback _miracastCallback;
        /// <summary>
        /// Together with _startTimer this forms a stop-then-restart chain: _timer_Tick stops the
        /// native sink and starts _startTimer, whose tick calls Start.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        private System.Windows.Threading.DispatcherTimer _startTimer;

        
        /// <summary>
        /// Kept in a field so the delegate handed to WFDBroadcast in SetupWFD stays referenced for
        /// the life of the window.
        /// </summary>
        private WFDBroadcast.WFDBroadcastEventHandler _wfdBroadcastCallback;

        private WFDBroadcast _wfdBroadcast;
        /// <summary>
        /// Session handle from the most recent TriggerRTSP event.
        /// </summary>
        private IntPtr _lastSession;
        /// <summary>
        /// One handler shared by every RTSPCommunication created in SetupRtspCommunication.
        /// </summary>
        private RTSPCommunication.RTSPCommunicationEventHandler _rtspCommCallback;
        private RTSPCommunication.RTSPCommunicationEventHandler _udpEventHandler;
        private RTSPCommunication.RTSPCommunicationEventHandler _UIBCEventHandler;
        private RTSPCommunication _rtspComm;
        /// <summary>
        /// Worker thread that runs SetupWFD; Stop_MiraCast aborts it.
        /// </summary>
        private System.Threading.Thread WiFiDirectThread;
        /// <summary>
        /// Fires once a second on a thread-pool thread; its handler marshals all work onto the UI
        /// thread.
        /// </summary>
        private System.Timers.Timer m_CheckIniTimer;
        /// <summary>
        /// True means the receiver is stopped. Start_MiraCast runs only when it is true and clears
        /// it; Stop_MiraCast runs only when it is false and sets it, so the repeated once-a-second
        /// calls act only on a change of the registry switch.
        /// </summary>
        private bool StartFlag = true;
        /// <summary>
        /// Set by the Provision callback to ask the next timer tick to show the connect prompt.
        /// </summary>
        public  bool PopupFlag = false;
       
        /// <summary>
        /// Set when RTSP playback is triggered; the next timer tick shows the windows and clears
        /// it.
        /// </summary>
        public bool DisplayFlag = false;
        /// <summary>
        /// Set on Fail or Disconnected; every timer tick that sees it true closes the window.
        /// </summary>
        public bool CloseMiracastFlag = false;
        BRIVERIAMiraCast.Control.ControlPanelWindow MyVlcPlayer;
        /// <summary>
        /// Handshake between a Provision callback and the UI thread: the callback resets and waits
        /// on it, and IniTimer_Elapsed sets it once the prompt is answered. Static, so all
        /// instances share it.
        /// </summary>
        private static System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
    
        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT field order for SendMessage; this window sends it with
        /// all fields zeroed, so only the message ID and wParam carry information.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public UInt32 dwData;
            public int cbData;
            public IntPtr lpData;
        }
        [DllImport("kernel32.dll")]
        public static extern void OutputDebugString(string str);

        [ DllImport("user32.dll" )]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern long SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);
        [ DllImport("user32.dll" )]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, UIntPtr wParam, IntPtr lParam);
        [ DllImport("user32.dll" )]
        private static extern IntPtr PostMessage(IntPtr hWnd, UInt32 Msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern uint RegisterWindowMessage(string lpMsgString);

        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process, so these
        /// IDs match whatever the receiving window registers under the same names.
        /// </summary>
        private uint MSG_MAINCONTROLMIN = RegisterWindowMessage("MinMainCtl");
        private uint MSG_MAINCONTROLMIRASCREEN = RegisterWindowMessage("MiraScreenChange");
        private uint MSG_MAINCONTROLMIRASHOW = RegisterWindowMessage("MiraPlayerShow");
        INIClass SetIni = new INIClass();
        #endregion
#region Initial
        /// <summary>
        /// Builds the control panel before the timer starts, because every tick reads MyVlcPlayer
        /// and may start WFD with the callbacks created here; reordering could make the first tick
        /// use null fields.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The log folder sits next to the executing assembly.
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            path += "\\HyStreamLog";
            CommonFolder.Logger.init("HyStream", path);
            CommonFolder.Logger.enable(-1);

            CommonFolder.Logger.log_info("Initialize", this.Name, "SetupWFD");
            #region InitialControlPanel
            MyVlcPlayer = new BRIVERIAMiraCast.Control.ControlPanelWindow();
            MyVlcPlayer._MainWindow = this;
            MyVlcPlayer.Show();
            
            // The header and bottom bars start hidden and appear only while the mouse is over
            // GridHeaderForeg.
            GridHeader.Visibility = System.Windows.Visibility.Hidden;
            GridBottom.Visibility = System.Windows.Visibility.Hidden;

#endregion

            _rtspCommCallback = new RTSPCommunication.RTSPCommunicationEventHandler(OnRTSPCommunicationCallback);
            _wfdBroadcastCallback = new WFDBroadcast.WFDBroadcastEventHandler(OnWFDBroadcastCallback);


            #region ReadIni
            // Settings file under the current user's local application data folder.
            string RunPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BRIVERIA\\MiraCast\\MiraCast.ini";
            SetIni.IniFile(RunPath);

            m_CheckIniTimer = new System.Timers.Timer();
            m_CheckIniTimer.Interval = 1000;
            // Setting Enabled to true already starts the timer; the Start call below leaves it
            // running.
            m_CheckIniTimer.Enabled = true;
            m_CheckIniTimer.AutoReset = true;
            m_CheckIniTimer.Elapsed += new System.Timers.ElapsedEventHandler(IniTimer_Elapsed);
            m_CheckIniTimer.Start();
            #endregion
            MyVlcPlayer.Visibility = System.Windows.Visibility.Hidden;
#region ToolTip
            
            Multi_Language.IniInitial();

            btn_Exit.ToolTip = Multi_Language.Translate("Close");
            btn_Small.ToolTip = Multi_Language.Translate("Minimize");
            Btn_Full.ToolTip = Multi_Language.Translate("Full Screen");
            Btn_Full_d.ToolTip = Multi_Language.Translate("Full Screen");
            Btn_Normal.ToolTip = Multi_Language.Translate("Default Size");
            Btn_Normal_d.ToolTip = Multi_Language.Translate("Default Size");
#endregion
            // Resuming from sleep closes the window; see SystemEvents_PowerModeChanged.
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            MatrixAdminController.Regist wpfregist = new MatrixAdminController.Regist();
            // Routes registered window messages sent by other processes to OnCustomWinProc.
            wpfregist.RegistFormMessage(OnCustomWinProc);
            
        }
        
        /// <summary>
        /// Handles the screen-mode message from the other window: wParam 0 switches to normal size,
        /// 1 to full screen, and any other value is ignored. Unlike the button handlers it sends
        /// nothing back, so a change received here is not echoed to the sender.
        /// </summary>
        public void OnCustomWinProc(object sender, MessageEventArgs e)
        {
            if (e.Message == this.MSG_MAINCONTROLMIRASCREEN)
            {
                if (e.wParam.ToUInt32() == 0)//1 full screen 
                {
                    NormalScreen();
                }
                else if (e.wParam.ToUInt32() == 1)
                {
                    FullScreen();
                }
            }
        }
        /// <summary>
        /// Only Resume has an effect, closing the window; Suspend and StatusChange are ignored.
        /// </summary>
        protected void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    Close();
                    break;
                case Microsoft.Win32.PowerModes.StatusChange:
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs once a second on a pool thread and does all work inside Dispatcher.Invoke, which
        /// blocks this thread until the UI thread has run the action, so UI elements and the flags
        /// are touched on the UI thread. Steps in order: apply the power switch, answer a pending
        /// provisioning prompt, show a ready stream, then close if a failure was reported.
        /// </summary>
        protected void IniTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Action action = () =>
            {
                string MiracastPower;
                // Exact match: any other value, including "" on a read failure, stops the
                // receiver.
                MiracastPower = GetRegistring("MiracastPower");
                if (MiracastPower == "on")
                {
                    Start_MiraCast();
                }
                else
                {
                    Stop_MiraCast();
                }

                // The flag is cleared before the modal prompt, so later ticks, which can still run
                // while the dialog is open, do not open a second prompt.
                if (PopupFlag == true)
                {
                    PopupFlag = false;
                    if (ShowConnectMessageBox() == false)
                    {
                        // Declining closes the window, but the waiting callback is still released
                        // on the next line, so it never stays blocked.
                        Close();
                    }
                    mre.Set();
                }
                if (DisplayFlag == true)
                {
                    
                    DisplayFlag = false;
                        // Tells the other window, found by its fixed class and title, that the
                        // player is showing.
                        IntPtr hWnd = FindWindow("AirplayMainControl", "AirplayMainControl");
                        PostMessage(hWnd, MSG_MAINCONTROLMIRASHOW, UIntPtr.Zero, IntPtr.Zero);

                        // Restores the last layout stored by FullScreen or NormalScreen: "true"
                        // gives full screen, any other value the windowed layout.
                        string registring = GetRegistring("MiracastFullScreen");
                        if (registring == "true")
                        {
                            // Repeats the layout of FullScreen without writing the registry again,
                            // and also forces Topmost, which FullScreen does not.
                            Btn_Full.Visibility = System.Windows.Visibility.Hidden;
                            Btn_Full_d.Visibility = System.Windows.Visibility.Visible;
                            Btn_Normal.Visibility = System.Windows.Visibility.Visible;
                            Btn_Normal_d.Visibility = System.Windows.Visibility.Hidden;

                            Visibility = System.Windows.Visibility.Visible;
                            MyVlcPlayer.Visibility = System.Windows.Visibility.Visible;
                            GridBackGround.Visibility = System.Windows.Visibility.Hidden;
                            WindowState = WindowState.Maximized;
                            // Every bar is stretched to the primary screen width with zero
                            // margins, so a 1920-pixel screen gives 1920-pixel header and bottom
                            // bars.
                            Double screenWidth = SystemParameters.PrimaryScreenWidth;
                            MainGrid.Width = screenWidth;
                            GridHeader.Width = screenWidth;
                            GridHeaderForeg.Width = screenWidth;
                            ImgHeader.Width = screenWidth;

                            GridBottom.Width = screenWidth;
                            GridBottomForeg.Width = screenWidth;
                            ImgBottom.Width = screenWidth;

                            GridHeader.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                            GridHeaderForeg.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                            GridBottom.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                            GridBottomForeg.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                            MyVlcPlayer.VlcFullScreen();
                            Topmost = true;
                            ShowInTaskbar = true;
                        }
                        else
                        {
                            Visibility = System.Windows.Visibility.Visible;
                            MyVlcPlayer.Visibility = System.Windows.Visibility.Visible;
                            ShowInTaskbar = true;
                        }

                }
                // No flag is reset here; once set, the next tick calls Close again if the window
                // is still open.
                if (CloseMiracastFlag == true)
                {
                    Close();
                }
            };
            this.Dispatcher.Invoke(action, null);
        }

        /// <summary>
        /// Reads a string value from the HyStream key under HKLM (32-bit view). Returns "" for a
        /// missing value, and on any failure, including a missing key or denied access, because
        /// the resulting exception is caught.
        /// </summary>
        public string GetRegistring(string MiracastStr)
        {
            string GetStr = "";
            // The registry path of the 32-bit view under HKLM, read directly rather than through
            // RegistryView.
            string regBasePath = @"SOFTWARE\Wow6432Node\BRIVERIA\HyStream";
            try
            {
                RegistryKey RegBase = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey MiraCast = RegBase.OpenSubKey(regBasePath);
                GetStr = MiraCast.GetValue(MiracastStr, "").ToString();
                RegBase.Close();
                MiraCast.Close();
                return GetStr;
            }
            catch (Exception e)
            {
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name,"GetRegistring");
                return GetStr;
            }
        }
        /// <summary>
        /// Writes a string value under the same key as GetRegistring. It opens the key for writing
        /// under HKLM, and any failure, such as a missing key or denied access, is caught and
        /// logged, so the value is then left unchanged.
        /// </summary>
        public void SetRegistring(string MiracastStr, string WriteStr)
        {
            string regBasePath = @"SOFTWARE\Wow6432Node\BRIVERIA\HyStream";
            try
            {
                RegistryKey RegBase = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey MiraCast = RegBase.OpenSubKey(regBasePath,true);
                MiraCast.SetValue(MiracastStr, WriteStr, RegistryValueKind.String);
                RegBase.Close();
                MiraCast.Close();
            }
            catch (Exception e){
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "SetRegistring");
            }
        }
        /// <summary>
        /// Resizes the windows for a new session and runs SetupWFD on a new thread, so the UI
        /// thread returns at once. The sizes fit the NormalScreen layout: 12 + 800 + 12 = 824 wide
        /// for the main window, and the 804-pixel player placed 10 pixels in by
        /// Window_LocationChanged leaves 10 on each side.
        /// </summary>
        private void Start_MiraCast()
        {
            if (StartFlag == true)
            {
                StartFlag = false;
            }
            else return;
            try
            {
                this.Width = 824;
                this.Height = 624;
                MyVlcPlayer.Width = 804;
                MyVlcPlayer.Height = 604;
                WiFiDirectThread = new System.Threading.Thread(new ThreadStart(SetupWFD));
                WiFiDirectThread.Start();
            }
            catch (Exception e)
            {
                OutputDebugString("SetupWFD Exception");
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "Start_MiraCast");
            }
        }
        /// <summary>
        /// Undoes Start_MiraCast in order: stop playback, stop the broadcast, then abort the worker
        /// thread. Any exception stops the remaining steps and is only logged, while StartFlag has
        /// already been set back to true.
        /// </summary>
        private void Stop_MiraCast()
        {
            if (StartFlag == false)
            {
                StartFlag = true;
            }
            else return;
            try
            {
                MyVlcPlayer.VlcStop();
                _wfdBroadcast.Stop();
                WiFiDirectThread.Abort();
            }
            catch (Exception e)
            {
                OutputDebugString("SetupWFD Exception");
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "Stop_MiraCast");
            }
        }

        /// <summary>
        /// On TriggerRSP it starts playback at once, and the next timer tick makes the windows
        /// visible through DisplayFlag. Info and TriggerDisconnect only log or do nothing.
        /// </summary>
        private void OnRTSPCommunicationCallback(object sender, RTSPEventArgs args)
        {
            try
            {
                switch (args.RTSPEventType)
                {
                    case RTSPEventArgs.EventArgsType.Info:
                        break;
                    case RTSPEventArgs.EventArgsType.TriggerRSP:
                        OutputDebugString("Trigger VLC Playback");
                        DisplayFlag = true;
                        MyVlcPlayer.VlcPlay();
                        break;
                    case RTSPEventArgs.EventArgsType.TriggerDisconnect:
                        OutputDebugString("Trigger Disconnect");
                        break;
                }
            }
            catch (Exception e)
            {
                OutputDebugString(e.ToString());
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "OnRTSPCommunicationCallback");
            }
        }

        /// <summary>
        /// Turns broadcast events into actions: TriggerRTSP opens the RTSP channel, Provision waits
        /// for the user, and Fail or Disconnected ask the UI to close. All other events are only
        /// logged.
        /// </summary>
        private void OnWFDBroadcastCallback(object sender, WFDBroadcastEventArgs args)
        {
            try
            {
                switch (args.WFDEventType)
                {
                    case WFDBroadcastEventArgs._WFDEventType.Info:
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.TriggerRTSP:
                        OutputDebugString("_WFDEventType.TriggerRTSP");
                        // Starts RTSP first and records the session handle afterwards, so if
                        // SetupRtspCommunication throws, _lastSession keeps its old value.
                        SetupRtspCommunication(args.RtspAddr, args.RtspPort);
                        _lastSession = args.SessionHandle;
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Error:
                        OutputDebugString("_WFDEventType.Error");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.ShowKeypad:
                        OutputDebugString("_WFDEventType.ShowKeypad");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.HideKeypad:
                        OutputDebugString("_WFDEventType.HideKeypad");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.TriggerDisconnect:
                        OutputDebugString("_WFDEventType.TriggerDisconnect");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Provision:
                        OutputDebugString("_WFDEventType.Provision");
                        // Resets before raising the flag so a Set left over from an earlier prompt
                        // cannot release this wait early. The thread that raised the event stays
                        // blocked until IniTimer_Elapsed has shown and answered the prompt.
                        mre.Reset();
                        PopupFlag = true;
                        mre.WaitOne();
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.NeedRestart:
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Reconnect:
                        OutputDebugString("_WFDEventType.Reconnect");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Fail:
                        OutputDebugString("_WFDEventType.Fail");
                        CloseMiracastFlag = true;
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Disconnected:
                        CloseMiracastFlag = true;
                        OutputDebugString("_WFDEventType.Disconnected");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.initFail:
                        OutputDebugString("_WFDEventType.initFail");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Ready:
                        OutputDebugString("_WFDEventType.Ready");
                        break;
                }
            }
            catch (Exception e)
            {
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "OnWFDBroadcastCallback");
            }
        }

        /// <summary>
        /// Start to listen RTSP(RFC 2326)
        /// </summary>
        /// <param name="addr">IP address</param>
        /// <param name="port">port number</param>
        private void SetupRtspCommunication(IPAddress addr, ushort port)
        {
            // Created once and reused: later calls only run StartCommunication again with the new
            // address and port.
            if (_rtspComm == null)
                _rtspComm = new RTSPCommunication(_rtspCommCallback);
            _rtspComm.StartCommunication(addr, port);
        }
        /// <summary>
        /// Runs on WiFiDirectThread; _wfdBroadcast is assigned here, so Stop_MiraCast, which uses
        /// it, depends on this method having run.
        /// </summary>
        private void SetupWFD()
        {
            _wfdBroadcast = new WFDBroadcast(_wfdBroadcastCallback);
            _wfdBroadcast.Start();
        }
        /// <summary>
        /// The callback for WFD event
        /// </summary>
        private int CallBack1(IntPtr Context, IntPtr ptrNotification, IntPtr ptrNotificationResult)
        {
            if (ptrNotification != System.IntPtr.Zero)
            {
                // Copies the native notification into a managed struct; changes to this copy do
                // not reach native memory.
                Class1.WFD_DISPLAY_SINK_NOTIFICATION Notification = (Class1.WFD_DISPLAY_SINK_NOTIFICATION)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrNotification, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION));
                
                try
                {
                    switch (Notification.type)
                    {
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_PROVISIONING_REQUEST:
                            if (ptrNotificationResult != System.IntPtr.Zero)   //setting my response parameter
                            {
                                // The response is edited on a managed copy and must be written
                                // back with StructureToPtr for the native side to see it; the
                                // keypad branch writes nothing back.
                                Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT Response = (Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrNotificationResult, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT));
                                Response.type = Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_PROVISIONING_REQUEST;
                                Response.Header.Length = 24;
                                Response.Header.Type = 1;
                                Response.Header.Revision = 1;
                                // See ChooseLocalConfigMethodFromLocalSupported for the order of
                                // preference among push-button, keypad and display.
                                Response.ProvisioningData.ConfigMethod = ChooseLocalConfigMethodFromLocalSupported(Notification.ProvisioningRequestInfo.PossibleConfigMethods);
                                if (Response.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PBC)
                                {
                                    OutputDebugString("Connecting with auto pushbutton\n");
                                    // Writes the response with fDeleteOld set to true, so the
                                    // structure already at that pointer is freed first.
                                    System.Runtime.InteropServices.Marshal.StructureToPtr(Response, ptrNotificationResult, true);
                                }
                                if (Response.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY)
                                {
                                    OutputDebugString("Connecting with display: \n");
                                    string passKey = "00000000";
                                    // The length matches the eight ASCII bytes produced from
                                    // passKey.
                                    Response.ProvisioningData.uPassKeyLength = 8;
                                    byte[] strData = Encoding.ASCII.GetBytes(passKey);
                                    // Writes the structure first, then copies the passkey bytes
                                    // into the result memory at a fixed byte offset of 16, so the
                                    // copy overwrites that part of what StructureToPtr wrote.
                                    System.Runtime.InteropServices.Marshal.StructureToPtr(Response, ptrNotificationResult, false);
                                    System.Runtime.InteropServices.Marshal.Copy(strData, 0, ptrNotificationResult + 16, strData.Length);
                                }
                                if (Response.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD)
                                {
                                    OutputDebugString("DOT11_WPS_CONFIG_METHOD_KEYPAD: \n");
                                }
                            }
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_RECONNECT_REQUEST:
                            OutputDebugString("ReconnectRequestNotification: \n");
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_CONNECT_COMPLETE:
                            OutputDebugString("ConnectCompleteNotification: \n");
                            // The address is read as four raw bytes at a fixed offset of 292 into
                            // the notification memory rather than from the marshalled struct; new
                            // IPAddress with a four-byte array gives an IPv4 address in that byte
                            // order.
                            byte[] rtspIp = new byte[4];
                            for(int i=0;i<rtspIp.Length;i++){
                                rtspIp[i] = System.Runtime.InteropServices.Marshal.ReadByte(ptrNotification, (292 + i));
                            }
                            // The address and port are only logged here; this branch opens no
                            // connection.
                            UInt16 rtspPort = Notification.ConnectCompleteInfo.uRTSPPort;
                            IPAddress rtspAddr = new IPAddress(rtspIp);
                            OutputDebugString("ConnectCompleteNotification: rtspAddr.ToString()" + rtspAddr.ToString());
                            OutputDebugString("ConnectCompleteNotification: rtspPort.ToString()" + rtspPort.ToString());
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_CONNECT_FAILED:
                            OutputDebugString("ConnectFailedNotification");
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_DISCONNECTED:
                            OutputDebugString("DisconnectedNotification");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    CommonFolder.Logger.log_error(ex.ToString(), ex.HResult, this.Name,"CallBack1");
                    OutputDebugString("exception1");
                }
            }
            return 0;
        }

        /// <summary>
        /// One-shot: stops itself, stops the native sink, then starts _startTimer, whose tick
        /// restarts the sink.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            Class1.WFDDisplaySinkStop();
            _startTimer.Start();
        }

        /// <summary>
        /// Also one-shot, so each round of the chain calls Start only once.
        /// </summary>
        private void _startTimer_Tick(object sender, EventArgs e)
        {
            _startTimer.Stop();
            Start();
        }


        /// <summary>
        /// Starts the native display sink with fixed resolution and refresh-rate values, HDCP off,
        /// a null context, and _miracastCallback for notifications. A result of 0 counts as
        /// success; a non-zero result or an exception is only logged, with no retry.
        /// </summary>
        public void Start()
        {
            try{

            UInt16 uResolutions = 7;

            UInt16 uDisplayRefreshRates = 4;

            Boolean fEnableHDCP = false;

            Int64 hr = MiracastLib.Class1.WFDDisplaySinkStart(uResolutions, uDisplayRefreshRates, fEnableHDCP, IntPtr.Zero, _miracastCallback);

            if (hr == 0)
                OutputDebugString("Start success!!!");
            else
                OutputDebugString("Start failed!!!");
            }
            catch (Exception ex)
            {
                CommonFolder.Logger.log_error(ex.ToString(), ex.HResult, this.Name, "Start");
                OutputDebugString("Start exception!!!");
            }

            
            
        }

        /// <summary>
        /// Picks the response method from the bit flags the peer offers, with display preferred
        /// over keypad and keypad over push-button. Example: if both display and keypad bits are
        /// set, the keypad choice is overwritten and display is returned; if neither is set,
        /// push-button is returned even when the peer does not list it.
        /// </summary>
        private MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD ChooseLocalConfigMethodFromLocalSupported(
            MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD PossiblecfgMethod)
        {
            MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD cfgMethod = 0;
            try
            {
                Boolean displayExist = false;
                Boolean keypadExist = false;
                if ((PossiblecfgMethod & MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY) != 0)
                {
                    displayExist = true;
                }
                if ((PossiblecfgMethod & MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD) != 0)
                {
                    keypadExist = true;
                }

                cfgMethod = MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PBC;

                if (keypadExist == true)
                {
                    cfgMethod = MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD;
                }

                if (displayExist == true)
                {
                    cfgMethod = MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY;
                }
            }
            catch (Exception e) 
            {
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, this.Name, "ChooseLocalConfigMethodFromLocalSupported");
            }
            return cfgMethod;
        }
        #region EventHandle
        /// <summary>
        /// Modal OK/Cancel prompt on the UI thread; only OK returns true, while Cancel or closing
        /// the dialog returns false.
        /// </summary>
        public bool ShowConnectMessageBox()
        {
            bool result = false;
            
            if(MessageBox.Show("Connect.", "Yes or No", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                result = true;
            
            return result;

        }
        #endregion

        /// <summary>
        /// Closes this window and then the player window; Window_Closed also closes the player.
        /// </summary>
        private void btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
            MyVlcPlayer.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged from any spot that raises this event.
            DragMove();
        }

        /// <summary>
        /// Applies full screen locally, then sends the registered message with wParam 1 to the
        /// other window, matching the value OnCustomWinProc treats as full screen.
        /// </summary>
        private void Btn_Full_Click(object sender, RoutedEventArgs e)
        {
            FullScreen();
            IntPtr hWnd = FindWindow("AirplayMainControl", "AirplayMainControl");
            COPYDATASTRUCT cds;
            cds.cbData = 0;
            cds.dwData = 0;
            cds.lpData = IntPtr.Zero;
            SendMessage(hWnd, MSG_MAINCONTROLMIRASCREEN, 1, ref cds);
        }
        /// <summary>
        /// Stretches the window and bars to the primary screen width, switches the button pair to
        /// the full-screen state and stores "true" so IniTimer_Elapsed restores this layout for the
        /// next stream.
        /// </summary>
        private void FullScreen()
        {
            GridBackGround.Visibility = System.Windows.Visibility.Hidden;
            WindowState = WindowState.Maximized;
            MainGrid.Width = SystemParameters.PrimaryScreenWidth;
            GridHeader.Width = SystemParameters.PrimaryScreenWidth;
            GridHeaderForeg.Width = SystemParameters.PrimaryScreenWidth;
            ImgHeader.Width = SystemParameters.PrimaryScreenWidth;

            GridBottom.Width = SystemParameters.PrimaryScreenWidth;
            GridBottomForeg.Width = SystemParameters.PrimaryScreenWidth;
            ImgBottom.Width = SystemParameters.PrimaryScreenWidth;

            GridHeader.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            GridHeaderForeg.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            GridBottom.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            GridBottomForeg.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            MyVlcPlayer.VlcFullScreen();
            Focus();
            Btn_Full.Visibility = System.Windows.Visibility.Hidden;
            Btn_Full_d.Visibility = System.Windows.Visibility.Visible;
            Btn_Normal.Visibility = System.Windows.Visibility.Visible;
            Btn_Normal_d.Visibility = System.Windows.Visibility.Hidden;
            SetRegistring("MiracastFullScreen", "true");
        }

        /// <summary>
        /// Mirror of Btn_Full_Click with wParam 0, the value OnCustomWinProc treats as normal size.
        /// </summary>
        private void Btn_Normal_Click(object sender, RoutedEventArgs e)
        {
            NormalScreen();

            IntPtr hWnd = FindWindow("AirplayMainControl", "AirplayMainControl");
            COPYDATASTRUCT cds;
            cds.cbData = 0;
            cds.dwData = 0;
            cds.lpData = IntPtr.Zero;
            SendMessage(hWnd, MSG_MAINCONTROLMIRASCREEN, 0, ref cds);
        }
        /// <summary>
        /// Restores the fixed 800-pixel bars with 12-pixel side margins, stores "false", and clears
        /// Topmost, which the full-screen branch of IniTimer_Elapsed can leave set.
        /// </summary>
        private void NormalScreen()
        {
            GridBackGround.Visibility = System.Windows.Visibility.Visible;
            WindowState = WindowState.Normal;
            // Takes the window's current Width, which Start_MiraCast sets to 824.
            MainGrid.Width = Width; 
            GridHeader.Width = 800;
            GridHeaderForeg.Width = 800;
            ImgHeader.Width = 800;

            GridBottom.Width = 800;
            GridBottomForeg.Width = 800;
            ImgBottom.Width = 800;
            
            GridHeader.Margin = new System.Windows.Thickness(12, 12, 12, 0);
            GridHeaderForeg.Margin = new System.Windows.Thickness(12, 12, 12, 0);
            GridBottom.Margin = new System.Windows.Thickness(12, 0, 12, 12);
            GridBottomForeg.Margin = new System.Windows.Thickness(12, 0, 12, 12);
            MyVlcPlayer.VlcNormalScreen();
            Focus();
            // Btn_Normal_d being visible marks normal mode; Window_StateChanged reads this to
            // choose the player mode.
            Btn_Normal.Visibility = System.Windows.Visibility.Hidden;
            Btn_Normal_d.Visibility = System.Windows.Visibility.Visible;
            Btn_Full.Visibility = System.Windows.Visibility.Visible;
            Btn_Full_d.Visibility = System.Windows.Visibility.Hidden;
            
            SetRegistring("MiracastFullScreen", "false");
            Topmost = false;

        }

        /// <summary>
        /// Hides the player too, since it is a separate window and would otherwise stay on screen;
        /// Window_StateChanged shows it again on the next state change.
        /// </summary>
        private void btn_Small_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            MyVlcPlayer.Visibility = Visibility.Hidden;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Keeps the player 10 pixels right of and below this window's corner; a window at (100,
        /// 50) puts the player at (110, 60).
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            MyVlcPlayer.Left = Left + 10;
            MyVlcPlayer.Top = Top + 10;
        }

        /// <summary>
        /// Runs on every state change, including minimizing, and makes the player visible again in
        /// each case, choosing its mode from which button pair is showing.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if(Btn_Normal_d.Visibility == System.Windows.Visibility.Visible)
                MyVlcPlayer.VlcNormalScreen();
            else MyVlcPlayer.VlcFullScreen();
            MyVlcPlayer.Visibility = Visibility.Visible;
            Activate();
        }



        /// <summary>
        /// The bars appear while the mouse moves over the foreground grid and hide when it leaves
        /// the header or moves over the background grid.
        /// </summary>
        private void GridHeaderForeg_MouseMove(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = System.Windows.Visibility.Visible;
            GridBottom.Visibility = System.Windows.Visibility.Visible;
        }

        private void GridHeader_MouseLeave(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = System.Windows.Visibility.Hidden;
            GridBottom.Visibility = System.Windows.Visibility.Hidden;
        }

        private void GridBackGround_MouseMove(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = System.Windows.Visibility.Hidden;
            GridBottom.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Closing this window also closes the player window, which would otherwise stay open.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            MyVlcPlayer.Close();
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Setting Topmost to true and then back to false raises both windows above others without
        /// leaving either one always on top; the player is raised before this window.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            MyVlcPlayer.Topmost = true;
            Topmost = true;
            MyVlcPlayer.Topmost = false;
            Topmost = false;
        }

#endregion
    }
}
