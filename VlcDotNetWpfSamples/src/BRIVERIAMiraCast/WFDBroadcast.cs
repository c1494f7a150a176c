/*
 * Starts the Windows Miracast display sink through Class1 and turns its native notifications into
 * WFDBroadcastEventArgs for a single handler. Start reports Ready or initFail right away. Later
 * the native side calls OnNotification. That raises Provision, then writes a push-button answer,
 * for a provisioning request. It raises TriggerRTSP with the source's address, RTSP port and
 * session handle when a connection completes. Reconnect requests, failures and disconnects each
 * raise their own event type. The handler runs inside the native callback, before the callback
 * returns.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using MiracastLib;
using CommonFolder = BRIVERIA.DT.CommonFolder;

namespace BRIVERIAMiraCast
{
    /// <summary>
    /// RtspAddr, RtspPort and SessionHandle are set only for TriggerRTSP. Every other event carries
    /// just its type.
    /// </summary>
    public class WFDBroadcastEventArgs : EventArgs
    {
        public enum _WFDEventType
        {
            Info,
            TriggerRTSP,
            Error,
            ShowKeypad,
            HideKeypad,
            TriggerDisconnect,
            Provision,
            NeedRestart,
            Reconnect,
            Fail,
            Disconnected,
            initFail,
            Ready
        }

        public _WFDEventType WFDEventType { get; set; }
        public IPAddress RtspAddr { get; set; }
        public ushort RtspPort { get; set; }
        public IntPtr SessionHandle { get; set; }
    }

    /// <summary>
    /// Makes this PC a Miracast sink through Windows' display sink and turns its notifications
    /// into events. A provisioning request is answered as push button once the handler returns.
    /// </summary>
    public class WFDBroadcast
    {
        public delegate void WFDBroadcastEventHandler(object sender, WFDBroadcastEventArgs args);

        private readonly WFDBroadcastEventHandler _handler;
        /// <summary>Kept in a field so the delegate stays reachable while native code may call it.</summary>
        private readonly Class1.WFDDisplaySinkStartCallback _callback;

        public WFDBroadcast(WFDBroadcastEventHandler handler)
        {
            _handler = handler;
            // The method group is converted to a delegate once, and that same delegate is passed
            // to native code on each Start.
            _callback = OnNotification;
        }

        public void Start()
        {
            try
            {
                // An HRESULT of 0 means the sink started and is reported as Ready. Any other value
                // is reported as initFail.
                int hr = Class1.WFDDisplaySinkStart(7, 4, false, IntPtr.Zero, _callback);
                Raise(hr == 0 ? WFDBroadcastEventArgs._WFDEventType.Ready : WFDBroadcastEventArgs._WFDEventType.initFail);
            }
            catch (Exception ex)
            {
                // Exceptions here, such as failing to load or bind the native DLL, are logged and
                // reported as initFail instead of being thrown.
                CommonFolder.Logger.log_error(ex.ToString(), ex.HResult, "WFDBroadcast", "Start");
                Raise(WFDBroadcastEventArgs._WFDEventType.initFail);
            }
        }

        public void Stop()
        {
            // There is no try block here, so any exception from the native stop reaches the
            // caller.
            Class1.WFDDisplaySinkStop();
        }

        private int OnNotification(IntPtr context, IntPtr ptrNotification, IntPtr ptrNotificationResult)
        {
            try
            {
                // Copies the native notification into a managed struct, which uses the explicit
                // offsets declared in Class1.
                var notification = (Class1.WFD_DISPLAY_SINK_NOTIFICATION)Marshal.PtrToStructure(ptrNotification, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION));
                // Notification types not listed below are ignored and still return 0.
                switch (notification.type)
                {
                    case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_PROVISIONING_REQUEST:
                        // The handler runs before the answer is written. When the result pointer
                        // is zero, no answer is given.
                        Raise(WFDBroadcastEventArgs._WFDEventType.Provision);
                        if (ptrNotificationResult != IntPtr.Zero)
                            AnswerWithPushButton(ptrNotificationResult);
                        break;
                    case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_CONNECT_COMPLETE:
                        byte[] address = new byte[4];
                        // Offset 292 is the remote IPv4 address under Class1's layout. Its 4 bytes
                        // are in network order, which is the order IPAddress(byte[]) expects.
                        Marshal.Copy(ptrNotification + 292, address, 0, address.Length);
                        // Calls the handler directly rather than through Raise so the address,
                        // port and session handle can be attached.
                        _handler(this, new WFDBroadcastEventArgs
                        {
                            WFDEventType = WFDBroadcastEventArgs._WFDEventType.TriggerRTSP,
                            RtspAddr = new IPAddress(address),
                            RtspPort = notification.ConnectCompleteInfo.uRTSPPort,
                            SessionHandle = notification.ConnectCompleteInfo.hSessionHandle
                        });
                        break;
                    case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_RECONNECT_REQUEST:
                        Raise(WFDBroadcastEventArgs._WFDEventType.Reconnect);
                        break;
                    case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_CONNECT_FAILED:
                        Raise(WFDBroadcastEventArgs._WFDEventType.Fail);
                        break;
                    case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_DISCONNECTED:
                        Raise(WFDBroadcastEventArgs._WFDEventType.Disconnected);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the handler land here too. They are logged and reported as
                // Error, so none escape into native code.
                CommonFolder.Logger.log_error(ex.ToString(), ex.HResult, "WFDBroadcast", "OnNotification");
                Raise(WFDBroadcastEventArgs._WFDEventType.Error);
            }
            // Returns 0 for every notification, whether it was handled or failed.
            return 0;
        }

        private static void AnswerWithPushButton(IntPtr ptrNotificationResult)
        {
            // Starts from a zeroed struct, so uPassKeyLength stays 0 and no passkey follows.
            var result = new Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT();
            result.Header.Type = 1;
            result.Header.Revision = 1;
            result.Header.Length = 24;
            result.type = Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.WFD_DISPLAY_SINK_EVENT_PROVISIONING_REQUEST;
            result.ProvisioningData.ConfigMethod = Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PBC;
            // The target memory belongs to the native caller, so fDeleteOld is false and nothing
            // already there is freed.
            Marshal.StructureToPtr(result, ptrNotificationResult, false);
        }

        private void Raise(WFDBroadcastEventArgs._WFDEventType type)
        {
            // Raises an event that carries only a type. The handler runs synchronously on the
            // caller's thread.
            _handler(this, new WFDBroadcastEventArgs { WFDEventType = type });
        }
    }
}
