// Part of the stand-in of the host<->module message channel (see MessageChannel.cs).
using System;
using System.Drawing;

namespace Autodesk.Inventor.IPC.Utility
{
    public static class InterOper
    {
        /// <summary>Device pixels to WPF device-independent units (1/96 inch) at the screen's DPI.</summary>
        public static System.Windows.Size GDISizeToWPFSize(uint width, uint height)
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                return new System.Windows.Size(width * 96.0 / graphics.DpiX, height * 96.0 / graphics.DpiY);
        }
    }
}
