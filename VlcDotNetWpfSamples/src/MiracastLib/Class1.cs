using System;
using System.Runtime.InteropServices;

namespace MiracastLib
{
    /// <summary>
    /// Windows' Miracast display sink in Wifidisplay.dll. The structures follow the 64-bit layout:
    /// the union of the notification starts at offset 80, and the remote address of a connected
    /// session at offset 288, so its IPv4 address is at 292.
    /// </summary>
    public class Class1
    {
        public delegate int WFDDisplaySinkStartCallback(IntPtr context, IntPtr notification, IntPtr result);

        [DllImport("Wifidisplay.dll")]
        public static extern int WFDDisplaySinkStart(ushort uResolutions, ushort uDisplayRefreshRates, bool fEnableHDCP, IntPtr context, WFDDisplaySinkStartCallback callback);

        [DllImport("Wifidisplay.dll")]
        public static extern int WFDDisplaySinkStop();

        public enum WFD_DISPLAY_SINK_NOTIFICATION_TYPE
        {
            WFD_DISPLAY_SINK_EVENT_PROVISIONING_REQUEST,
            WFD_DISPLAY_SINK_EVENT_RECONNECT_REQUEST,
            WFD_DISPLAY_SINK_EVENT_CONNECT_COMPLETE,
            WFD_DISPLAY_SINK_EVENT_CONNECT_FAILED,
            WFD_DISPLAY_SINK_EVENT_DISCONNECTED
        }

        [Flags]
        public enum DOT11_WPS_CONFIG_METHOD
        {
            DOT11_WPS_CONFIG_METHOD_DISPLAY = 0x0008,
            DOT11_WPS_CONFIG_METHOD_PBC = 0x0080,
            DOT11_WPS_CONFIG_METHOD_KEYPAD = 0x0100
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_OBJECT_HEADER
        {
            public byte Type;
            public byte Revision;
            public ushort Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROVISIONING_REQUEST_INFO
        {
            public IntPtr hSessionHandle;
            public DOT11_WPS_CONFIG_METHOD PossibleConfigMethods;
        }

        /// <summary>
        /// Offsets from the start of the union: GUID at 8, the 44-byte group id at 24, the profile
        /// pointer at 72, the local address at 80, the remote address at 208, the RTSP port at 336.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct CONNECT_COMPLETE_INFO
        {
            [FieldOffset(0)] public IntPtr hSessionHandle;
            [FieldOffset(336)] public ushort uRTSPPort;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct WFD_DISPLAY_SINK_NOTIFICATION
        {
            [FieldOffset(0)] public WFD_DISPLAY_SINK_OBJECT_HEADER Header;
            [FieldOffset(4)] public WFD_DISPLAY_SINK_NOTIFICATION_TYPE type;
            [FieldOffset(80)] public PROVISIONING_REQUEST_INFO ProvisioningRequestInfo;
            [FieldOffset(80)] public CONNECT_COMPLETE_INFO ConnectCompleteInfo;
        }

        /// <summary>The passkey itself follows at offset 16 of the result.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROVISIONING_DATA
        {
            public DOT11_WPS_CONFIG_METHOD ConfigMethod;
            public uint uPassKeyLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_NOTIFICATION_RESULT
        {
            public WFD_DISPLAY_SINK_OBJECT_HEADER Header;
            public WFD_DISPLAY_SINK_NOTIFICATION_TYPE type;
            public PROVISIONING_DATA ProvisioningData;
        }
    }
}
