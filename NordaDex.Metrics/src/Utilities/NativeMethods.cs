/*
 * Win32 kernel32 imports for reading firmware tables, the user's geographic location and the
 * default locale ID.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NordaDex.Metrics.Utilities
{
    internal static class NativeMethods
    {
        /// <summary>
        /// With a zero-size buffer it returns the size needed; SystemInfo calls it twice this way.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern uint GetSystemFirmwareTable([In]uint signature, [In]uint tableID, [Out]IntPtr buffer, [In]uint bufferSize);
        [DllImport("kernel32.dll")]
        internal static extern int GetUserGeoID(int geoId);
        [DllImport("kernel32.dll")]
        internal static extern int GetGeoInfo(int geoId, int geoType, StringBuilder geoData, int length, int langId);
        [DllImport("kernel32.dll")]
        internal static extern int GetUserDefaultLCID();
    }
}
