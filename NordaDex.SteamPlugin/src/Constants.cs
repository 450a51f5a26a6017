/*
 * Registry key and value name of Steam's install folder.
 */
namespace NordaDex.SteamPlugin
{
    internal static class Constants
    {
        public const string STEAM_REGISTRY_PATH = "Software\\Valve\\Steam";
        public const string STEAM_INSTALLED_KEY = "InstallPath";
    }
}
