/*
 * Routes calls to named game libraries, or to a separate custom-game source for the "local"
 * platform, and turns GameLibraryException failures into GameLibraryResponse values instead of
 * throwing. Each operation looks up the library by name and forwards that library's progress
 * events (connecting, launching, installing) through this object's own events. It forwards them
 * only while the call runs, then detaches them. The constructor also starts a background monitor.
 * The monitor loads every library cache, subscribes to game-change notifications from all sources
 * and rescans them on a fixed interval for as long as the process runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Logging;

namespace NordaDex.Model
{
    public class GameLibrariesManager : IGameLibrariesManager
    {
        /// <summary>
        /// Milliseconds between scans: 15 * 1000 = 15000, so the monitor rescans every 15 seconds.
        /// </summary>
        const int MONITOR_INTERVAL = 15 * 1000;
        /// <summary>
        /// Library name that sends data, launch and remove requests to customGame instead of the
        /// libraries dictionary.
        /// </summary>
        const string LOCAL_PLATFORM = "local";

        /// <summary>
        /// Keyed by each library's Name; built once in the constructor and never changed afterward.
        /// </summary>
        readonly Dictionary<string, IGameLibrary> libraries;
        readonly ICustomGame customGame;

        /// <summary>
        /// The connecting, launching and installing events pass on the Action raised by a library,
        /// but only while a matching call on this manager is running.
        /// </summary>
        public event Action<Action> LibraryConnecting;
        public event Action<Action> GameLaunching;
        public event Action<Action> GameInstalling;
        /// <summary>
        /// Raised when any library or customGame reports changed games, but only after the monitor
        /// has finished loading all caches.
        /// </summary>
        public event Action<IEnumerable<GameInfo>> GamesChanged;

        public GameLibrariesManager(IEnumerable<IGameLibrary> libraries, ICustomGame customGame)
        {
            // ToDictionary throws if two libraries share a Name, so names must be unique.
            this.libraries = libraries.ToDictionary(library => library.Name);
            this.customGame = customGame;
            // StartMonitor is async void, so the constructor continues as soon as the cache loads
            // first await, and the monitor keeps running with no task returned to observe it.
            StartMonitor();
        }

        public Task<LibraryInfo[]> GetLibraryInfosAsync()
        {
            // Task.WhenAll keeps the dictionary's enumeration order in the result array; if any
            // GetInfoAsync fails, the returned task faults.
            var libraryInfos = libraries.Values.Select(async library => await library.GetInfoAsync());
            return Task.WhenAll(libraryInfos);
        }

        public async Task<GameLibraryResponse> LibraryConnectAsync(string libraryName, Dictionary<string, object> extra)
        {
            // An unknown name returns a LibraryFailed response rather than throwing.
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse();
            }
            var library = libraries[libraryName];
            try
            {
                // The handler is attached only while ConnectAsync runs, and the finally block
                // detaches it even when ConnectAsync throws, so repeated calls do not stack
                // handlers. Only GameLibraryException is turned into a response; any other
                // exception propagates after the detach.
                library.Connecting += OnLibraryConnecting;
                await library.ConnectAsync(extra);
                return GameLibraryResponse.Default;
            }
            catch(GameLibraryException ex)
            {
                return ex.ToGameLibraryResponse();
            }
            finally
            {
                library.Connecting -= OnLibraryConnecting;
            }
        }

        public async Task<GameLibraryResponse> LibraryDisconnectAsync(string libraryName)
        {
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse();
            }
            var library = libraries[libraryName];
            try
            {
                await library.DisconnectAsync();
                return GameLibraryResponse.Default;
            }
            catch (GameLibraryException ex)
            {
                return ex.ToGameLibraryResponse();
            }
        }

        public async Task<GameLibraryResponse<IEnumerable<GameInfo>>> GetLibraryDataAsync(string libraryName, bool isRefresh)
        {
            GameList gameList;
            // The "local" check comes before the dictionary lookup, so a registered library named
            // "local" is never reached here, and isRefresh is ignored on this path.
            if (libraryName == LOCAL_PLATFORM)
            {
                gameList = await customGame.GetCustomGamesAsync();
                // Success mirrors IsCompleted, and FailureReason stays null when ErrorType is
                // null.
                return new GameLibraryResponse<IEnumerable<GameInfo>>
                {
                    Success = gameList.IsCompleted,
                    FailureReason = gameList.ErrorType?.ToString(),
                    Data = gameList.GamesMetadata
                };
            }
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse<IEnumerable<GameInfo>>();
            }
            var library = libraries[libraryName];
            // True asks the library for its latest games; false returns its cached list, which the
            // monitor loads at startup.
            if (isRefresh)
            {
                gameList = await library.GetLatestGamesAsync();
            }
            else
            {
                gameList = await library.GetCachedGamesAsync();
            }
            return new GameLibraryResponse<IEnumerable<GameInfo>>
            {
                Success = gameList.IsCompleted,
                FailureReason = gameList.ErrorType?.ToString(),
                Data = gameList.GamesMetadata
            };
        }

        public async Task<GameLibraryResponse<GameInfo>> LibraryLaunchGameAsync(string libraryName, string gameId)
        {
            // Same order as in GetLibraryDataAsync: "local" launches through customGame, whose
            // launching events are forwarded only during the call.
            if (libraryName == LOCAL_PLATFORM)
            {
                try
                {
                    customGame.GameLaunching += OnGameLaunching;
                    var game = await customGame.LaunchGameAsync(gameId);
                    return new GameLibraryResponse<GameInfo> { Success = true, Data = game };
                }
                catch (GameLibraryException e)
                {
                    return e.ToGameLibraryResponse<GameInfo>();
                }
                finally
                {
                    customGame.GameLaunching -= OnGameLaunching;
                }
            }
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse<GameInfo>();
            }
            IGameLibrary library = libraries[libraryName];
            try
            {
                library.GameLaunching += OnGameLaunching;
                var gameInfo = await library.LaunchGameAsync(gameId);
                return new GameLibraryResponse<GameInfo> { Success = true, Data = gameInfo };
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse<GameInfo>();
            }
            finally
            {
                library.GameLaunching -= OnGameLaunching;
            }
        }

        /// <summary>
        /// There is no "local" branch here: that name goes to the dictionary lookup and gets
        /// LibraryFailed unless a library is registered under it.
        /// </summary>
        public async Task<GameLibraryResponse<GameInfo>> LibraryInstallGameAsync(string libraryName, string gameId)
        {
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse<GameInfo>();
            }
            IGameLibrary library = libraries[libraryName];
            try
            {
                library.GameInstalling += OnGameInstalling;
                var gameInfo = await library.InstallGameAsync(gameId);
                return new GameLibraryResponse<GameInfo> { Success = true, Data = gameInfo };
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse<GameInfo>();
            }
            finally
            {
                library.GameInstalling -= OnGameInstalling;
            }
        }

        public async Task<GameLibraryResponse> LibraryShowGameInstallingStatusAsync(string libraryName, string gameId)
        {
            if (!libraries.ContainsKey(libraryName))
            {
                return GameLibraryExceptionType.LibraryFailed.ToGameLibraryResponse();
            }
            IGameLibrary library = libraries[libraryName];
            try
            {
                // Both installing and launching events are forwarded while the status call runs,
                // and both are detached in finally.
                library.GameInstalling += OnGameInstalling;
                library.GameLaunching += OnGameLaunching;
                await library.ShowGameInstallingStatusAsync(gameId);
                return GameLibraryResponse.Default;
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse();
            }
            finally
            {
                library.GameInstalling -= OnGameInstalling;
                library.GameLaunching -= OnGameLaunching;
            }
        }

        public async Task<GameLibraryResponse<GameInfo>> AddLocalGameByIdAsync(string id)
        {
            try 
            { 
                // A GameLibraryException from customGame becomes a failed response; any other
                // exception propagates.
                var gameInfo = await customGame.AddGameByIdAsync(id);
                return new GameLibraryResponse<GameInfo> { Success = true, Data = gameInfo };
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse<GameInfo>();
            }
        }

        public async Task<GameLibraryResponse<GameInfo>> AddLocalGameByPathAsync(string path)
        {
            try
            {
                var gameInfo = await customGame.AddGameByPathAsync(path);
                return new GameLibraryResponse<GameInfo> { Success = true, Data = gameInfo };
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse<GameInfo>();
            }
        }

        public async Task<GameLibraryResponse> RemoveGameAsync(string libraryName, string gameId)
        {
            try
            {
                // Only "local" supports removal; any other name, known or not, returns
                // UnsupportedOperation without touching the libraries dictionary.
                if (libraryName == LOCAL_PLATFORM)
                {
                    await customGame.RemoveGameAsync(gameId);
                    return GameLibraryResponse.Default;
                }
                return GameLibraryExceptionType.UnsupportedOperation.ToGameLibraryResponse();
            }
            catch (GameLibraryException e)
            {
                return e.ToGameLibraryResponse();
            }
        }

        public async Task<GameLibraryResponse<IEnumerable<GameInfo>>> GetInstalledAppsAsync()
        {
            // Maps the installed-app list exactly as GetLibraryDataAsync maps a game list.
            var gameList = await customGame.GetInstalledAppsAsync();
            return new GameLibraryResponse<IEnumerable<GameInfo>>
            {
                Success = gameList.IsCompleted,
                FailureReason = gameList.ErrorType?.ToString(),
                Data = gameList.GamesMetadata
            };
        }

        async void StartMonitor()
        {
            var libs = libraries.Values.ToList();
            // All caches must finish loading before the GamesChanged handlers are attached, so
            // nothing is forwarded during startup. If any load throws, the subscriptions and the
            // scan loop below are not reached.
            await Task.WhenAll(libs.Select(l => l.LoadCacheAsync()).ToArray());
            libs.ForEach(l => l.GamesChanged += OnGamesChanged);
            customGame.GamesChanged += OnGamesChanged;
            // Task.Run moves the endless loop off the caller's context. The loop waits before
            // scanning, so the first scan runs 15 seconds after the caches load.
            await Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(MONITOR_INTERVAL);
                    try
                    {
                        // Every library and customGame scan at the same time. WhenAll waits for
                        // all of them, and the catch logs a failed scan so the loop carries on at
                        // the next interval.
                        var scanJobs = libraries.Values.Select(async library => await library.ScanAsync()).ToList();
                        scanJobs.Add(customGame.ScanAsync());
                        await Task.WhenAll(scanJobs);
                    }
                    catch (Exception e)
                    {
                        Logger.Exception("Game libraries monitor has error", e);
                    }
                }
            });
        }

        /// <summary>
        /// These handlers re-raise a library's event through this manager's event of the same kind;
        /// the null-conditional invoke does nothing when no one subscribes.
        /// </summary>
        void OnLibraryConnecting(Action action)
        {
            LibraryConnecting?.Invoke(action);
        }

        void OnGameLaunching(Action action)
        {
            GameLaunching?.Invoke(action);
        }

        void OnGameInstalling(Action action)
        {
            GameInstalling?.Invoke(action);
        }

        void OnGamesChanged(IEnumerable<GameInfo> games)
        {
            GamesChanged?.Invoke(games);
        }
    }
}
