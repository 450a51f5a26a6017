/*
 * On construction, records region and language codes, then reads hardware identity from the SMBIOS
 * structure table. The table comes from GetSystemFirmwareTable, or from WMI when that yields
 * nothing. The parser then reads type 0 bit fields, the type 1 model, family and serial, and a
 * type 2 serial. The type 0 bits choose which serial becomes SerialNumber, and the family's first
 * word drives the brand guess. Hardware steps sit inside one outer catch-all, so on failure those
 * properties stay null while Country and Locale are still set.
 */
using NordaDex.Metrics.Utilities;
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace NordaDex.Metrics
{
    internal sealed class SystemInfo
    {
        /// <summary>
        /// Packs the four characters into a uint with 'R' in the top byte; this is the signature
        /// GetSystemFirmwareTable takes for the raw SMBIOS provider.
        /// </summary>
        private uint RSMB = ('R' << 24) | ('S' << 16) | ('M' << 8) | 'B';
        private byte[] raw;

        internal string ModelNumber { get; private set; }

        internal string SerialNumber { get; private set; }

        internal string Brand { get; private set; }

        internal string Family { get; private set; }

        internal string SubBrand { get; private set; }

        internal string Locale { get; private set; }

        internal string Country { get; private set; }

        internal SystemInfo()
        {
            // we should always be able to get this
            Country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            Locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            try
            {
                // An empty array counts as failure just like null, so WMI is tried in both cases.
                // The WMI method writes raw itself, so its bool result is not needed here.
                this.raw = ReadSMBiosTable();
                if (this.raw == null || this.raw.Length == 0)
                {
                    this.GetSMBiosTableFromWMI();
                }

                this.ParseSMBiosTable();
                // SubBrand is the first space-separated word of Family.
                if (this.SubBrand == null && this.Family != null)
                    this.SubBrand = this.Family.Split(' ')[0];

                // Case-insensitive checks run in a fixed order and the first match wins. Example:
                // Family "Thinkline 14" gives SubBrand "Thinkline" and Brand "Think"; Family
                // "Alpha think 7" gives "Alpha" and "Other", since only the first word counts.
                if (this.SubBrand != null && this.Brand == null)
                {
                    if (this.SubBrand.Contains("think", StringComparison.OrdinalIgnoreCase))
                        this.Brand = "Think";
                    else if (this.SubBrand.Contains("idea", StringComparison.OrdinalIgnoreCase))
                        this.Brand = "Idea";
                    else if (this.SubBrand.Contains("evritra", StringComparison.OrdinalIgnoreCase))
                        this.Brand = "Evritra";
                    else if (this.SubBrand.Contains("nec", StringComparison.OrdinalIgnoreCase))
                        this.Brand = "NEC";
                    else if (this.SubBrand.Contains("medion", StringComparison.OrdinalIgnoreCase))
                        this.Brand = "Medion";
                    else
                        this.Brand = "Other";
                }
            }
            catch (Exception exception)
            {
            }
        }

        /// <summary>
        /// Example: byte 0x1A at offset 0x10 gives enclosure 0x02 and brand 0x03, the pair
        /// IsIdeaPad accepts. An out-of-range read leaves both at zero.
        /// </summary>
        private void ParseType0SMBiosStructure(int curLen, out byte enclosureType, out byte brandType)
        {
            enclosureType = 0;
            brandType = 0;

            try
            {
                // Brand_Type
                // Bits 7:3 - OEM - or vendor-specific information
                // Bits 2:0  - Enclosure Type

                enclosureType = (byte)(this.raw[curLen + 0x10] & 0x07);
                brandType = (byte)((this.raw[curLen + 0x10] & 0xF8) >> 3);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the string numbers at offset 5 for the model, 7 for the serial and 6 for the
        /// family, falling back to 0x1A when that is empty. Model and family keep the first
        /// non-null value found across type 1 structures.
        /// </summary>
        private void ParseType1SMBiosStructure(int curLen, out string serial_type1)
        {
            if (this.ModelNumber == null)
                this.ModelNumber = this.GetString(this.raw[curLen + 5], curLen);

            serial_type1 = this.GetString(this.raw[curLen + 7], curLen);

            if (this.Family == null)
            {
                this.Family = this.GetString(this.raw[curLen + 6], curLen);
                if (this.Family == null || this.Family.Length == 0)
                {
                    this.Family = this.GetString(this.raw[curLen + 0x1A], curLen);
                }
            }
        }

        /// <summary>
        /// Steps by GetLengthOfStructure and stops after types 0, 1 and 2 have matched three times
        /// in total. Repeats count, so two type 1 structures plus one type 0 also stop the walk.
        /// </summary>
        private void ParseSMBiosTable()
        {
            byte enclosureType = 0;
            byte brandType = 0;
            string serial_type1 = null;
            string serial_type2 = null;
            int matches = 0;

            if (this.raw == null || this.raw.Length == 0)
            {
                return;
            }

            for (int curLen = 0; curLen < this.raw.Length; curLen += this.GetLengthOfStructure(curLen))
            {
                switch (this.raw[curLen])
                {
                    case 0x00:
                        this.ParseType0SMBiosStructure(curLen, out enclosureType, out brandType);
                        // This break only leaves the switch; the break after the switch ends the
                        // loop, while continue moves on to the next structure.
                        if (++matches >= 3)
                            break;
                        continue;
                    case 0x01:
                        this.ParseType1SMBiosStructure(curLen, out serial_type1);
                        if (++matches >= 3)
                        break;
                        continue;
                    case 0x02:
                        serial_type2 = this.GetString(this.raw[curLen + 7], curLen);
                        if (++matches >= 3)
                            break;
                        continue;
                    default:
                        continue;
                }
                break;
            }

            // The type 2 serial wins when IsIdeaPad accepts the type 0 fields; either serial is
            // null if its structure was not reached.
            if (this.SerialNumber == null)
            {
                this.SerialNumber = this.IsIdeaPad(brandType, enclosureType) ? serial_type2 : serial_type1;
            }
        }

        private bool IsIdeaPad(byte _brandType, byte _enclosureType)
        {
            return 0x03 == _brandType && 0x02 == _enclosureType;
        }

        /// <summary>
        /// Adds the formatted length from byte 1 to the string set, up to its two closing zero
        /// bytes. Example: length 4 followed by 'A', 0, 0 gives 4 + 1 + 2 = 7.
        /// </summary>
        private int GetLengthOfStructure(int p)
        {
            int length = this.raw[p + 0x1];
            while (this.raw[p + length] != 0 || this.raw[p + length + 1] != 0)
            {
                length++;
            }

            return length + 2;
        }

        /// <summary>
        /// strNum is the 1-based string number, with 0 meaning none. p skips the formatted area,
        /// then skips strNum - 1 zero-terminated strings. Example: set "AB", "CD" with strNum 2
        /// gives "CD"; an empty string gives null.
        /// </summary>
        private string GetString(int strNum, int p)
        {
            int curNum = 0x01;
            p += this.raw[p + 0x01];

            if (strNum == 0 || raw[p] == 0)
            {
                return null;
            }

            while (curNum != strNum)
            {
                while (this.raw[p] != 0) p++;
                p++;
                curNum++;
            }

            int curLen = 0;
            while (this.raw[p + curLen] != 0)
            {
                curLen++;
            }

            if (curLen != 0)
            {
                return Encoding.ASCII.GetString(this.raw, p, curLen);
            }

            return null;
        }

        /// <summary>
        /// Keeps the SMBiosData of the first returned object; returns true only for a non-empty
        /// array.
        /// </summary>
        private bool GetSMBiosTableFromWMI()
        {
            bool result = false;
            ManagementObjectCollection objectsCollection = null;
            ManagementObjectSearcher objectSearcher = null;

            try
            {
                objectSearcher = new ManagementObjectSearcher(@"root\WMI", "SELECT SMBiosData FROM MSSMBios_RawSMBiosTables");
                objectsCollection = objectSearcher.Get();

                if (objectsCollection != null)
                {
                    foreach (ManagementObject managementObject in objectsCollection)
                    {
                        this.raw = (byte[])managementObject["SMBiosData"];
                        break;
                    }
                }

                if (this.raw != null && this.raw.Length != 0)
                {
                    result = true;
                }
            }
            catch (Exception exception)
            {
            }
            finally
            {
                objectsCollection?.Dispose();
                objectSearcher?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// The first call, with no buffer, returns the size needed. The copy drops the 8-byte
        /// header ahead of the structure table and happens only when the second call fills exactly
        /// that size.
        /// </summary>
        private byte[] ReadSMBiosTable()
        {
            byte[] bytes = null;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                uint bufferSize = NativeMethods.GetSystemFirmwareTable(this.RSMB, 0, IntPtr.Zero, 0);
                if (bufferSize > 0)
                {
                    buffer = Marshal.AllocHGlobal((int)bufferSize);
                    var readSize = NativeMethods.GetSystemFirmwareTable(this.RSMB, 0, buffer, bufferSize);

                    if (readSize > 0 && bufferSize == readSize)
                    {
                        bytes = new byte[bufferSize - 8];
                        Marshal.Copy(new IntPtr(buffer.ToInt64() + 8), bytes, 0x00, (int)bufferSize - 0x8);
                    }

                    // Zeroing buffer keeps the finally block from freeing it a second time.
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            }
            catch (Exception exception)
            {
                bytes = null;
            }
            finally
            {
                try
                {
                    if (IntPtr.Zero != buffer)
                    {
                        Marshal.FreeHGlobal(buffer);
                        buffer = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return bytes;
        }
    }
}
