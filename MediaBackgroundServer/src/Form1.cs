/*
 * Runs as an invisible 1×1 form that keeps two helper executables in the application's startup
 * folder in line with on/off flags stored under a single registry key. OnLoad writes the machine
 * name to that key and starts two endless threads, one per flag. Each pass reads the flag, checks
 * the running processes by name, and starts the executable when the flag is "on" and it is absent,
 * or kills it when the flag is off. Before each start, a registered window message is posted to a
 * window found by class and title. OnClose aborts both threads.
 */
using System;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace MediaBackgroundServer
{
    public partial class Form1 : Form
    {
            
            /// <summary>
            /// Full path including the root hive name, which is the form Registry.GetValue and
            /// Registry.SetValue take; both loops and OnLoad read and write values under this one
            /// key.
            /// </summary>
            private const string keyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIVERIA\\HyStream";

            /// <summary>
            /// Shaped like the Win32 COPYDATASTRUCT; here it is only sent zero-filled as the lParam
            /// of the close messages.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct COPYDATASTRUCT
            {
                public uint dwData;
                public int cbData;
                public IntPtr lpData;
            }
            /// <summary>
            /// RegisterWindowMessage returns the same ID system-wide for the same string, so a
            /// receiver that registers "AirPlayerClose" or "MiraPlayerClose" gets matching IDs;
            /// these are set when the form is constructed.
            /// </summary>
            private uint MSG_MAINCONTROLAIRCLOSE = Form1.RegisterWindowMessage("AirPlayerClose");
            private uint MSG_MAINCONTROLMIRACLOSE = Form1.RegisterWindowMessage("MiraPlayerClose");
            
            
            /// <summary>
            /// Selects which message SendMsgToMainCtlClose posts; Non matches neither branch there,
            /// so passing it posts nothing.
            /// </summary>
            private enum CloseType
            {
                Non = -1,
                Miracast = 0x1,
                Airplay = 0x2
            }
            [DllImport("user32.dll", EntryPoint = "PostMessage")]
            public static extern long PostMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);
            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            static extern uint RegisterWindowMessage(string lpString);

            [DllImport("user32.dll", EntryPoint = "FindWindow")]
            private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("IsSupported.dll",  EntryPoint = "IsSupported",CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool IsSupported();

            /// <summary>
            /// Both threads are created and started in OnLoad and aborted in OnClose; they share no
            /// state besides the registry key.
            /// </summary>
            Thread tScanAirplayServer;
            Thread tScanMiracastServer;
            public Form1()
            {
                InitializeComponent();
            }
            private void OnLoad(object sender, System.EventArgs e)
            {
                // Keeps the borderless form at 1×1 pixels; OnShown then hides it, so only the
                // worker threads do visible work.
                Size = new System.Drawing.Size(1, 1);
                //修改 登錄機碼中 MiracastName 的值
                String strMachineName = System.Environment.MachineName;
                Registry.SetValue(keyName, "MiracastName", strMachineName);
                
                // These are foreground threads running endless loops, so they keep the process
                // alive until OnClose aborts them.
                tScanAirplayServer = new Thread(new ThreadStart(ScanAirplayServer)); //建立新執行緒
                tScanAirplayServer.Start();
                tScanMiracastServer = new Thread(new ThreadStart(ScanMiracastServer));
                tScanMiracastServer.Start();
            }
            /// <summary>
            /// Looks up the target window by class name and title on every call, then posts the
            /// Miracast or Airplay message with wParam 1 and an all-zero struct; the post does not
            /// wait for the receiver.
            /// </summary>
            private void SendMsgToMainCtlClose(CloseType  ct)
            {
                    
                    IntPtr hWnd = FindWindow("AirplayMainControl", "AirplayMainControl");
                    
                    
                    COPYDATASTRUCT cpd;
                    cpd.dwData = 0;
                    cpd.cbData = 0;
                    cpd.lpData = IntPtr.Zero;
                    //空出Airplay視窗位置
                    if(ct == CloseType.Miracast)
                    PostMessage(hWnd, MSG_MAINCONTROLMIRACLOSE, /*WPARAM*/ 1, ref cpd);
                    else if(ct == CloseType.Airplay)
                    PostMessage(hWnd, MSG_MAINCONTROLAIRCLOSE, /*WPARAM*/ 1, ref cpd);

                    
            }
            /// <summary>
            /// Loops every 3 s. A missing key (GetValue returns null) is treated as "off" and
            /// written back. Any value other than exactly "on", including an empty string, leads to
            /// killing a running player.
            /// </summary>
            private void ScanMiracastServer()
            {
                    while (true)
                    {
                        String strMiracast = (String)Registry.GetValue(keyName, "MiracastPower", "");
                       
                        //如果沒有抓到值(沒找到此KEY)
                        if (strMiracast == null)
                        {   
                            //給他一個字串
                            strMiracast = "off";
                            //修改 登錄機碼中 MiracastPower 的值  --> off
                            Registry.SetValue(keyName, "MiracastPower", "off");
                        }
                        // One snapshot of all processes per pass. ProcessName carries no ".exe"
                        // suffix, so the comparison uses the bare executable name and is
                        // case-sensitive.
                        Process[] processes = Process.GetProcesses();

                        bool blnIsRun = false ;
                        foreach (Process p in processes)
                        {
                            if (p.ProcessName.Equals("BRIVERIAWirelessMediaPlayer"))
                            {
                                blnIsRun = true ;
                                break;
                            }
                        }
                        // The player is started from the same folder as this program, and only if
                        // that file exists.
                        string strPath = Application.StartupPath;
                        strPath += @"\BRIVERIAWirelessMediaPlayer.exe";
                        if (strMiracast.Equals("on"))
                        {    
                             //如果Miracast Server 沒執行
                             if (blnIsRun == false)
                             {
                                //路徑  
                                if (File.Exists(strPath) == true)
                                {
                                     //減少狀態列空白
                                     SendMsgToMainCtlClose(CloseType.Miracast);

                                    if (CheckPlatform())
                                        Process.Start(strPath);
                                }  
                             }
                             else
                             {
                                if (!CheckPlatform())
                                   KillProcess("BRIVERIAWirelessMediaPlayer");
                               
                             }
                             
                        }
                        else
                        {
                            //如果有執行，就殺掉
                             if (blnIsRun == true)
                                          KillProcess("BRIVERIAWirelessMediaPlayer");
                        }
                        
                        // Sets the polling period; a flag change is acted on within about 3 s.
                        Thread.Sleep(3000);
                    }
                
            }
            /// <summary>
            /// Same polling pattern as ScanMiracastServer, but it manages two processes: the
            /// server, which is started, and a stream player, which is only ever killed. Both a
            /// null value (missing key) and an empty value are normalised to "off" in the registry.
            /// </summary>
            private void ScanAirplayServer()
            {
                    while (true)
                    {
                        
                        String strAirplay = (String)Registry.GetValue(keyName, "AirplayPower", "");
                       
                        //如果沒有抓到值(沒找到此KEY)
                        if (strAirplay == null)
                        {
                            strAirplay = "off";
                            //修改 登錄機碼中 AirplayPower 的值  --> off
                            Registry.SetValue(keyName, "AirplayPower", "off");
                        }
                        //強制如果登錄機碼 空白 寫預設值
                        if (strAirplay.Equals(""))
                        {
                            strAirplay = "off";
                            
                            Registry.SetValue(keyName, "AirplayPower", "off");
                        }

                        // Both name checks below use this single snapshot, taken before any start
                        // or kill in this pass.
                        Process[] processes = Process.GetProcesses();
                        //檢查 BRIVERIA InterServer 有無執行
                        bool blnIsInterServerRun = false;
                        foreach (Process p in processes)
                        {
                            if (p.ProcessName.Equals("BRIVERIAInterServer"))
                            {
                                blnIsInterServerRun = true;
                                break;
                            }
                        }
                       

                        //檢查 BRIVERIA Stream Player 有無執行
                        bool blnIsStreamPlayerRun = false;
                        foreach (Process p1 in processes)
                        {
                            if (p1.ProcessName.Equals("BRIVERIAStreamPlayer"))
                            {
                                blnIsStreamPlayerRun = true ;
                                break;
                            }
                        }
                        //執行目錄
                        string strPath = Application.StartupPath;
                        strPath += @"\BRIVERIAInterServer.exe";
                        // Starting the server needs the flag to be "on", the executable to be
                        // present, and CheckBonjourService to find mDNSResponder.exe.
                        if (strAirplay.Equals("on"))
                        {
                            //server沒執行
                            if (blnIsInterServerRun == false)
                            {
                                //路徑
                                if (File.Exists(strPath) == true&& CheckBonjourService()== true)
                                {
                                   
                                    //空白狀態列
                                    SendMsgToMainCtlClose(CloseType.Airplay);
                                    Process.Start(strPath);
                                }

                            }
                            else
                            {
                                // This pass takes 8 s instead of 3 s. The stream player is looked
                                // up again after the wait, so a player started during it is seen.
                                Thread.Sleep(5000);
                                // A fresh by-name lookup replaces the flag from the earlier
                                // snapshot. If no player exists after the wait, the server is
                                // killed; the next pass then sees the server absent and starts it
                                // again.
                                blnIsStreamPlayerRun = Process.GetProcessesByName("BRIVERIAStreamPlayer").Length > 0;
                                if (blnIsStreamPlayerRun == false)
                                     KillProcess("BRIVERIAInterServer");
                            }
                           
                        }
                        else
                        {
                          
                              //狀態如果變更成 off -> 殺掉
                              if(blnIsInterServerRun ==true)
                                   KillProcess("BRIVERIAInterServer");
                              if(blnIsStreamPlayerRun==true)
                                   KillProcess("BRIVERIAStreamPlayer");
                            

                        }
                        //如果沒有Bonjour服務 就殺之
                        if (!CheckBonjourService())
                        {
                            if (blnIsInterServerRun == true)
                                KillProcess("BRIVERIAInterServer");
                            if (blnIsStreamPlayerRun == true)
                                KillProcess("BRIVERIAStreamPlayer");
                        }
                        
                        // Base period between passes; the wait above adds 5 s when the server is
                        // already running with the flag on.
                        Thread.Sleep(3000);
                    }
               
            }
            private bool CheckPlatform()
            {
                return true;
            }
            /// <summary>
            /// Kills only the first process returned for the name, even if several share it. The
            /// finally block disposes every returned Process object. With no match nothing happens,
            /// and exceptions from the lookup or Kill propagate to the calling loop.
            /// </summary>
            public static void KillProcess(String strName)
            {   
                
                Process[] myProcess = null;
                try
                {
                    myProcess = Process.GetProcessesByName(strName);
                    if (myProcess.Length > 0)
                    {
                        Process theProcess = myProcess[0];
                        //假如該 process 還存在（未退出）就強制砍掉該 process 的執行動作
                        if (!theProcess.HasExited)
                        {
                            theProcess.Kill();
                        }
                    }
                }
                finally
                {
                    //結束後必須 Dispose 掉回收資源
                        if(myProcess !=null)
                    foreach (Process p in myProcess)
                    {
                        p.Dispose();
                    }
                }
            }

            /// <summary>
            /// Aborting ends the two otherwise endless loops when the form closes.
            /// </summary>
            private void OnClose(object sender, FormClosedEventArgs e)
            {
              
                tScanAirplayServer.Abort();
                tScanMiracastServer.Abort();
                
            
            }

            private void OnShown(object sender, EventArgs e)
            {
                this.Visible = false;
            }
            /// <summary>
            /// Returns true if mDNSResponder.exe exists under "&lt;ProgramFiles&gt;\Bonjour", or
            /// under the same path with " (x86)" removed. For example, ProgramFiles = "C:\Program
            /// Files (x86)" gives index 16, so both "C:\Program Files
            /// (x86)\Bonjour\mDNSResponder.exe" and "C:\Program Files\Bonjour\mDNSResponder.exe"
            /// are checked.
            /// </summary>
            private bool CheckBonjourService()
            {
                //C:\Program Files\Bonjour
                string strBonjourPath1 = System.Environment.GetEnvironmentVariable("ProgramFiles");
                
                String strPath = "";
                int index = strBonjourPath1.IndexOf(" (x86)");
                // index > 0 rather than >= 0; when " (x86)" is absent, strPath stays empty and the
                // second check is skipped.
                if (index > 0)
                {
                    strPath = strBonjourPath1.Substring(0, index);
                }
                bool bRet = false;
                string strPath2 = @"\Bonjour\mDNSResponder.exe";
                if (!strBonjourPath1.Equals(""))
                {
                    strBonjourPath1 += strPath2;
                    if (File.Exists(strBonjourPath1))
                    {
                        bRet = true;
                    }
                }
                // Either hit sets bRet; the second check never clears a true result from the
                // first.
                if (!strPath.Equals(""))
                {
                    strPath += strPath2;
                    if (File.Exists(strPath))
                    {
                        bRet = true;
                    }

                }
                return bRet;
            }
        }
    }
