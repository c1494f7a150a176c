using System;
using System.Collections.Generic;
using System.Windows.Interop;

namespace MatrixAdminController
{
    public class MessageEventArgs : EventArgs
    {
        public uint Message { get; private set; }
        public UIntPtr wParam { get; private set; }

        public MessageEventArgs(uint message, UIntPtr wParam)
        {
            Message = message;
            this.wParam = wParam;
        }
    }

    /// <summary>
    /// A hidden top-level window that receives the messages the companion program posts and hands
    /// each to the registered handler. The windows are kept for the life of the program.
    /// </summary>
    public class Regist
    {
        private static readonly List<HwndSource> windows = new List<HwndSource>();

        public void RegistFormMessage(EventHandler<MessageEventArgs> handler)
        {
            var window = new HwndSource(new HwndSourceParameters("MatrixAdminController") { WindowStyle = 0 });
            window.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                handler(this, new MessageEventArgs((uint)msg, (UIntPtr)(ulong)wParam.ToInt64()));
                return IntPtr.Zero;
            });
            windows.Add(window);
        }
    }
}
