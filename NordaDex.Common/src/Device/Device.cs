/*
 * Reads the machine's raw SMBIOS table and derives model, family, brand and serial information
 * from it, plus a hashed device identifier. GetDeviceInfo first asks the firmware table API for
 * the table and falls back to the WMI raw SMBIOS class when that yields nothing. It then walks the
 * structures with GetLengthOfStructure and pulls text fields out with GetString. The parsed
 * DeviceInfo is cached in a field, and DeviceId hashes its serial number once and caches the hex
 * result. A failed read or parse returns null and is retried on the next call, because nothing is
 * cached.
 */
using NordaDex.Core.System;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using NordaDex.Core.Device;
using System.Security.Cryptography;

namespace NordaDex.Common.Device
{
    public class Device : IDevice
    {
        private DeviceInfo deviceInfo;
        private string deviceId;
        /// <summary>
        /// Provider signature passed to GetSystemFirmwareTable to select the raw SMBIOS table.
        /// </summary>
        internal const UInt32 RSMB = 1381190978u;
        private const byte ZERO_BYTE = 0;

        /// <summary>
        /// Called once with a null buffer and zero size to learn the required size, then again to
        /// fill an allocated buffer; a zero return means failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable")]
        internal static extern uint GetSystemFirmwareTable([In] UInt32 signature, [In] UInt32 tableID, [Out] IntPtr buffer, [In] UInt32 bufferSize);

        public string DeviceId
        {
            get
            {
                // Computed lazily; while no serial number is available the id stays null and every
                // read retries the lookup.
                if (string.IsNullOrEmpty(deviceId))
                {
                    var deviceInfo = GetDeviceInfo();
                    if (!string.IsNullOrEmpty(deviceInfo?.SerialNumber))
                    {
                        string salt = "<DEVICE_ID_SALT>" + deviceInfo.SerialNumber;
                        using (var sha256 = SHA256.Create())
                        {
                            // The hashed text is the salt prefix followed by the serial twice,
                            // because salt already ends with the serial and it is appended again;
                            // changing either concatenation changes every device id.
                            var hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(salt + deviceInfo.SerialNumber));
                            StringBuilder builder = new StringBuilder();
                            // Each of the 32 hash bytes becomes two lowercase hex digits, giving a
                            // 64-character id.
                            for (int i = 0; i < hashedBytes.Length; i++)
                            {
                                builder.Append(hashedBytes[i].ToString("x2"));
                            }
                            deviceId = builder.ToString();
                        }
                    }
                }
                return deviceId;
            }
        }

        public DeviceInfo GetDeviceInfo()
        {
            // Only a successful parse is cached; a null result leaves the field null, so the next
            // call reads the table again.
            if (null != deviceInfo)
            {
                return deviceInfo;
            }

            byte[] byRes = ReadSMBiosTable();
            if (byRes == null || byRes.Length == 0)
            {
                // The WMI path is only tried when the firmware API returned nothing.
                byRes = GetSMBiosTableFromWMI();
            }

            if (byRes == null || byRes.Length == 0)
            {
                return null;
            }

            deviceInfo = ParseSMBiosTable(byRes);

            return deviceInfo;
        }

        // get length of current structure in table
        private int GetLengthOfStructure(int p, byte[] data)
        {
            // Byte 1 of each structure is the length of its formatted area; the text strings
            // follow it and end with two zero bytes.
            int nIndex = data[p + 1];

            // Example: formatted length 0x18 followed by 'A',0,'B',0,0 stops at nIndex 0x1B, so
            // 0x1D is returned, the whole structure size. A structure without strings has 0,0
            // right after the formatted area and gives its length plus 2.
            while (!(0 == data[p + nIndex] && 0 == data[p + nIndex + 1]))
                nIndex++;

            return (nIndex + 2);
        }

        // parse SMBios data
        private DeviceInfo ParseSMBiosTable(byte[] biosInfo)
        {
            // Any exception, such as an index past the end of a truncated table, discards all
            // fields and returns null.
            try
            {
                var parsedInfo = new DeviceInfo();
                byte brandType = 0;
                byte enclosureType = 0;
                string serialString = string.Empty;
                string serialNum = string.Empty;
                // Counts matched structures of types 0, 1 and 2; the walk stops at the third
                // match, so a repeated type counts again and can end the walk before another type
                // is seen.
                int parsedCount = 0;
                for (int i = 0; i < biosInfo.Length; i += this.GetLengthOfStructure(i, biosInfo))
                {
                    // Bios Information
                    if (0 == biosInfo[i])
                    {
                        // The low three bits of byte 0x10 of the type 0 structure become brandType
                        // and the upper five bits become enclosureType; only IsIdeaPad reads them.
                        brandType = (byte)(biosInfo[i + 0x10] & 7);
                        enclosureType = (byte)((biosInfo[i + 0x10] & 0xF8) >> 3);

                        parsedCount += 1;
                        if (parsedCount >= 3)
                        {
                            break;
                        }

                        continue;
                    }
                    else if (1 == biosInfo[i])
                    {
                        // Type 1 holds string indexes at offset 5 (product name, stored as
                        // ModelNumber), 6 (version, used as Family) and 7 (system serial).
                        parsedInfo.ModelNumber = GetString(biosInfo[i + 5], i, biosInfo);
                        serialNum = GetString(biosInfo[i + 7], i, biosInfo);
                        parsedInfo.Family = GetString(biosInfo[i + 6], i, biosInfo);

                        if (string.IsNullOrEmpty(parsedInfo.Family))
                        {
                            // When the version string is missing, offset 0x1A, the family string
                            // of type 1, is used instead.
                            parsedInfo.Family = GetString(biosInfo[i + 0x1A], i, biosInfo);
                        }

                        parsedCount += 1;
                        if (parsedCount >= 3)
                        {
                            break;
                        }

                        continue;
                    }
                    else if (2 == biosInfo[i])
                    {
                        // Offset 7 of type 2 is the baseboard serial string.
                        serialString = GetString(biosInfo[i + 7], i, biosInfo);

                        parsedCount += 1;
                        if (parsedCount >= 3)
                        {
                            break;
                        }

                        continue;
                    }
                }

                // When brandType is 3 and enclosureType is 2 the baseboard serial is reported,
                // otherwise the system serial; either may be null when its string is absent.
                if (IsIdeaPad(brandType, enclosureType))
                {
                    parsedInfo.SerialNumber = serialString;
                }
                else
                {
                    parsedInfo.SerialNumber = serialNum;
                }
                SetBrand(parsedInfo);

                return parsedInfo;
            }
            catch
            {
                return null;
            }
        }

        private void SetBrand(DeviceInfo deviceInfo)
        {
            // Subbrand becomes the first space-separated word of Family, e.g. 'ThinkPad X1' gives
            // 'ThinkPad', which the checks below map to Brand 'Think'.
            if (string.IsNullOrEmpty(deviceInfo.Subbrand) && !string.IsNullOrEmpty(deviceInfo.Family))
            {
                deviceInfo.Subbrand = deviceInfo.Family.Split(' ')[0];
            }

            // Brand is only filled when empty; the case-insensitive substring tests run in order,
            // the first match wins, and no match gives 'Other'. Without a Family both stay unset.
            if (!string.IsNullOrEmpty(deviceInfo.Subbrand) && string.IsNullOrEmpty(deviceInfo.Brand))
            {
                if (deviceInfo.Subbrand.IndexOf("think", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    deviceInfo.Brand = "Think";
                }
                else if (deviceInfo.Subbrand.IndexOf("idea", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    deviceInfo.Brand = "Idea";
                }
                else if (deviceInfo.Subbrand.IndexOf("evritra", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    deviceInfo.Brand = "Evritra";
                }
                else if (deviceInfo.Subbrand.IndexOf("nec", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    deviceInfo.Brand = "NEC";
                }
                else if (deviceInfo.Subbrand.IndexOf("medion", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    deviceInfo.Brand = "Medion";
                }
                else
                {
                    deviceInfo.Brand = "Other";
                }
            }
        }

        private bool IsIdeaPad(byte _brandType, byte _enclosureType)
        {
            if ((3 == _brandType) && (2 == _enclosureType))
            {
                return true;
            }
            return false;
        }
        // get string from data
        private string GetString(int strNum, int p, byte[] data)
        {
            // strNum is the 1-based index of a string in the structure's string area; 0 means the
            // field has no string and yields null.
            int n = 1;

            // Moves p past the formatted area to the first string.
            p += data[p + 1];

            if (strNum == 0) return null;

            // A zero here means the structure has no strings at all.
            if (0 == data[p])
                return null;

            if (1 != strNum)
            {
                // Skips strNum - 1 zero-terminated strings; e.g. with 'Foo',0,'Bar',0,0 and strNum
                // 2 it lands on 'B' and returns 'Bar'.
                while (n != strNum)
                {

                    while (0 != data[p])
                        p++;

                    p++;
                    n++;
                };

            }
            int nIndex = 0;
            while (0 != data[p + nIndex])
                nIndex++;

            // An empty string is returned as null.
            if (0 != nIndex)
            {
                return Encoding.ASCII.GetString(data, p, nIndex);
            }
            return null;
        }

        // read SMBios table from OS
        private byte[] ReadSMBiosTable()
        {
            byte[] byRes = null;
            IntPtr p = IntPtr.Zero;
            try
            {
                // The first call, with no buffer, returns the required byte count.
                uint nRSMBSize = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
                if (nRSMBSize > 0)
                {
                    p = Marshal.AllocHGlobal((int)nRSMBSize);
                    uint nReadSize = GetSystemFirmwareTable(RSMB, 0, p, nRSMBSize);
                    if (nReadSize > 0)
                    {
                        // Data is kept only when the second call wrote exactly the size reported
                        // by the first call.
                        if (nRSMBSize == nReadSize)
                        {
                            // The first 8 bytes are the header the API places before the
                            // structures, so only the table itself is copied.
                            byRes = new byte[nRSMBSize - 8];
                            Marshal.Copy(new IntPtr(p.ToInt64() + 8), byRes, 0, (int)(nRSMBSize - 8));
                        }
                    }
                    // Freed here on success; p is zeroed so the finally block frees it only when
                    // an exception skipped this line.
                    Marshal.FreeHGlobal(p);
                    p = IntPtr.Zero;
                }
            }
            catch
            {
                byRes = null;
            }
            finally
            {
                if (IntPtr.Zero != p)
                {
                    Marshal.FreeHGlobal(p);
                    p = IntPtr.Zero;
                }
            }

            return byRes;
        }

        private byte[] GetSMBiosTableFromWMI()
        {
            const string scope = @"root\WMI";
            const string query = "SELECT SMBiosData FROM MSSMBios_RawSMBiosTables";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (var collection = searcher.Get())
                    {
                        if (collection != null)
                        {
                            foreach (ManagementObject obj in collection)
                            {
                                // Returns the SMBiosData array of the first instance found, or
                                // null when there is none or any WMI error occurs.
                                return (byte[])obj["SMBiosData"];
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
