using System;
using System.Runtime.InteropServices;

namespace NordaDex.Utilities
{
    /// <summary>
    /// The user32 calls that bring an already running window forward.
    /// </summary>
    internal static class NativeAPIs
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        internal static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
    }
}
