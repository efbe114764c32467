using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace InventorConnect
{
    public partial class InventorConnectUi
    {
        /// <summary>
        /// Screen pixels and the device-independent units (1/96 inch) in which the WPF entry button
        /// is placed; the cursor position is read in screen pixels.
        /// </summary>
        private static class DPI
        {
            [StructLayout(LayoutKind.Sequential)]
            public struct CurPOINT
            {
                public int X;
                public int Y;
            }

            [DllImport("user32.dll")]
            public static extern bool GetCursorPos(out CurPOINT lpPoint);

            /// <summary>
            /// Screen pixels to device-independent units, e.g. 120 pixels at 120 dpi give 96.
            /// </summary>
            public static void Unscale(ref double x, ref double y)
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    x = x * 96.0 / graphics.DpiX;
                    y = y * 96.0 / graphics.DpiY;
                }
            }
        }
    }
}
