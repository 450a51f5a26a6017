/*
 * Reads, writes and deletes named registry values under a hive, with subclasses choosing the 32-
 * or 64-bit registry view. Each call opens and disposes its own base and subkey handles. Typed
 * reads convert the stored value through its string form and report success as a bool.
 */
using NordaDex.Common.Utilities;
using NordaDex.Core.Registry;
using Microsoft.Win32;

namespace NordaDex.Common.Registry
{
    public abstract class RegistryBase : IRegistry
    {
        protected abstract RegistryView RegView { get; }

        public bool Write(RegistryHive hive, string path, string name, object value)
        {
            ParamsDetection.Detect(path, nameof(path));
            ParamsDetection.Detect(value, nameof(value));

            using (var root = RegistryKey.OpenBaseKey(hive, RegView))
            {
                // CreateSubKey creates any missing keys along path; false is returned only when no
                // key is obtained.
                using (var regKey = root?.CreateSubKey(path, true))
                {
                    if (regKey == null)
                    {
                        return false;
                    }

                    regKey.SetValue(name, value);
                    return true;
                }
            }
        }

        public bool Delete(RegistryHive hive, string path, string name)
        {
            ParamsDetection.Detect(path, nameof(path));
            using (var root = RegistryKey.OpenBaseKey(hive, RegView))
            {
                using (var subkey = root?.OpenSubKey(path, true))
                {
                    // Returns false when either the key or the value does not exist.
                    if (subkey?.GetValue(name) == null)
                    {
                        return false;
                    }
                    subkey.DeleteValue(name);
                    return true;
                }
            }
        }

        public bool Read(RegistryHive hive, string path, string name, out string value)
        {
            value = ReadRegistry(hive, path, name)?.ToString();
            // An existing but empty value counts as not found.
            return !string.IsNullOrEmpty(value);
        }

        public bool Read(RegistryHive hive, string path, string name, out int value)
        {
            return int.TryParse(ReadRegistry(hive, path, name)?.ToString(), out value);
        }

        public bool Read(RegistryHive hive, string path, string name, out bool value)
        {
            // bool.TryParse accepts only 'True' or 'False' text, which is what SetValue stores for
            // a bool; a DWORD 1 fails to parse, leaving value false and returning false.
            return bool.TryParse(ReadRegistry(hive, path, name)?.ToString(), out value);
        }

        private object ReadRegistry(RegistryHive hive, string path, string name)
        {
            ParamsDetection.Detect(path, nameof(path));
            using (var root = RegistryKey.OpenBaseKey(hive, RegView))
            {
                using (var subkey = root?.OpenSubKey(path))
                {
                    return subkey?.GetValue(name);
                }
            }
        }
    }
}
