/*
 * Holds the registry key path and per-user settings folder name shared by the library.
 */
namespace NordaDex.Common
{
    public class Constants
    {
        public const string NORDADEX_REGISTRY_ROOT = @"SOFTWARE\Evritra\NordaDex\";
        internal const string NORDADEX_SETTING_DIR = @"Evritra\NordaDex";
    }
}
