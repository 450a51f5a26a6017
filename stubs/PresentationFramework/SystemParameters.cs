/*
 * Stand-in for WPF's System.Windows.SystemParameters (PresentationFramework), which Mono lacks:
 * only the member MvpForm reads.
 */
using System.Drawing;
using System.Windows.Forms;

namespace System.Windows
{
    public static class SystemParameters
    {
        /// <summary>
        /// The primary screen's width in device-independent units (1/96 inch).
        /// </summary>
        public static double PrimaryScreenWidth
        {
            get
            {
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    return Screen.PrimaryScreen.Bounds.Width * 96.0 / graphics.DpiX;
                }
            }
        }
    }
}
