/*
 * Abstraction over the Windows registry that addresses a value by hive, key path and value name;
 * each read reports success and outputs a string, int or bool.
 */
using Microsoft.Win32;

namespace NordaDex.Core.Registry
{
    public interface IRegistry
    {
        bool Write(RegistryHive hive, string path, string name, object value);

        bool Read(RegistryHive hive, string path, string name, out string value);

        bool Read(RegistryHive hive, string path, string name, out int value);

        bool Read(RegistryHive hive, string path, string name, out bool value);

        bool Delete(RegistryHive hive, string path, string name);
    }
}
