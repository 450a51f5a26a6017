/*
 * Adds four plain settable properties to the base game record, with no logic or validation.
 */
namespace NordaDex.CustomGamePlugin
{
    using NordaDex.Core.GameLibrary;

    internal class CustomGameInfo : GameInfo
    {
        public string InstalledPath { get; set; }

        public string Win32Arguments { get; set; }

        public AppType AppType { get; set; }

        public bool IsInInstalledList { get;  set; }
    }
}
