/*
 * Declares the asynchronous contract for working with game libraries identified by name: listing
 * them, connecting and disconnecting, loading game lists, launching, installing and removing
 * games, adding local games by id or path, and listing installed apps. Each operation returns a
 * GameLibraryResponse, some of which carry a game or a list of games. Subscribers learn of new
 * game lists through GamesChanged.
 */
using NordaDex.Core.GameLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Model
{
    public interface IGameLibrariesManager
    {
        Task<LibraryInfo[]> GetLibraryInfosAsync();

        Task<GameLibraryResponse> LibraryConnectAsync(string libraryName, Dictionary<string, object> extra);
        Task<GameLibraryResponse> LibraryDisconnectAsync(string libraryName);

        Task<GameLibraryResponse<IEnumerable<GameInfo>>> GetLibraryDataAsync(string libraryName, bool isRefresh);
        
        Task<GameLibraryResponse<GameInfo>> LibraryLaunchGameAsync(string libraryName, string gameId);
        Task<GameLibraryResponse<GameInfo>> LibraryInstallGameAsync(string libraryName, string gameId);
        Task<GameLibraryResponse> LibraryShowGameInstallingStatusAsync(string libraryName, string gameId);

        Task<GameLibraryResponse<GameInfo>> AddLocalGameByIdAsync(string id);
        Task<GameLibraryResponse<GameInfo>> AddLocalGameByPathAsync(string path);
        Task<GameLibraryResponse> RemoveGameAsync(string libraryName, string gameId);

        Task<GameLibraryResponse<IEnumerable<GameInfo>>> GetInstalledAppsAsync();
        /// <summary>
        /// Each of these events hands its subscribers an Action, and the signature alone does not
        /// say when that action runs.
        /// </summary>
        event Action<Action> LibraryConnecting;
        event Action<Action> GameLaunching;
        event Action<Action> GameInstalling;

        event Action<IEnumerable<GameInfo>> GamesChanged;
    }
}
