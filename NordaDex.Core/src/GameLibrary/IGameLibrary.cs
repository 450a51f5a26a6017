/*
 * Contract for a game library source: connecting, loading the cache, scanning, installing and
 * launching games by id, and reporting library info. The Action events hand the host work to run,
 * and GamesChanged reports the games that changed. BaseLibrary implements the shared parts and
 * leaves the library-specific ones abstract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Core.GameLibrary
{
    public interface IGameLibrary
    {
        string Name { get; }

        Task LoadCacheAsync();

        Task<bool> IsConnectedAsync();

        Task<bool> IsEnabledAsync();

        Task ConnectAsync(Dictionary<string, object> extra);

        Task DisconnectAsync();

        Task<GameInfo> InstallGameAsync(string id);

        Task ShowGameInstallingStatusAsync(string id);

        Task<GameInfo> LaunchGameAsync(string id);

        Task<GameList> GetLatestGamesAsync();

        Task<GameList> GetCachedGamesAsync();

        Task ScanAsync();

        Task<LibraryInfo> GetInfoAsync();

        event Action<Action> Connecting;

        event Action<Action> GameLaunching;

        event Action<Action> GameInstalling;

        event Action<IEnumerable<GameInfo>> GamesChanged;
    }
}
