namespace NordaDex.SteamPlugin
{
    internal static class Constants
    {
        public const string STREAM_REGISTRY_PATH = "Software\\Valve\\Steam";
        public const string STREAM_INSTALLED_KEY = "InstallPath";
    }
}
