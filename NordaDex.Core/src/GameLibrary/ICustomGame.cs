/*
 * Contract for a list of games the user manages: games added by id or file path, removed, launched
 * and scanned, with the same launch and change events as a library.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.Core.GameLibrary
{
    public interface ICustomGame
    {
        Task<GameInfo> AddGameByIdAsync(string id);

        Task<GameInfo> AddGameByPathAsync(string path);

        Task RemoveGameAsync(string id);

        Task<GameInfo> LaunchGameAsync(string id);

        Task<GameList> GetCustomGamesAsync();

        Task<GameList> GetInstalledAppsAsync();

        event Action<Action> GameLaunching;

        event Action<IEnumerable<GameInfo>> GamesChanged;

        Task ScanAsync();
    }
}
