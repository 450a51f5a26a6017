/*
 * Summary of one library returned by GetInfoAsync: its name, install state, connection state and
 * region.
 */
namespace NordaDex.Core.GameLibrary
{
    public class LibraryInfo
    {
        public string LibraryName { get; set; }

        public bool IsInstalled { get; set; }

        public bool IsConnected { get; set; }

        public string Region { get; set; }
    }
}
