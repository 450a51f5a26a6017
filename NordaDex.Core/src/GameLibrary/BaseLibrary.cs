/*
 * Provides the shared behaviour of a game library: an in-memory list of GameInfo, loaded once from
 * protected storage under the subclass's StorageKey and written back after each change. Every
 * public entry point except ConnectAsync and GetInfoAsync first awaits LoadCacheAsync, then works
 * on the list while holding gamesSemaphore. Subclasses supply the library-specific parts:
 * detecting installed games, installing, launching and the login form. Work that needs the host,
 * such as showing the login dialog, is passed out through events as an Action for the subscriber
 * to run. Games handed to callers are JSON-copied with quotes in Name escaped, so callers never
 * hold the cached objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NordaDex.Core.Metrics;
using NordaDex.Core.Storage;
using Newtonsoft.Json;
using Logger = NordaDex.Core.Logging.Logger;

namespace NordaDex.Core.GameLibrary
{
    public abstract class BaseLibrary : IGameLibrary
    {
        /// <summary>
        /// Set once the first cache load finishes, whether it succeeded or not, so later calls skip
        /// storage entirely; volatile lets the unlocked first check see the write from another
        /// thread.
        /// </summary>
        private volatile bool isReady = false;
        private IEnumerable<GameInfo> games;

        /// <summary>
        /// Guards every read and write of games; with a count of one, only one operation touches
        /// the list at a time.
        /// </summary>
        protected SemaphoreSlim gamesSemaphore = new SemaphoreSlim(1, 1);
        protected IEnumerable<GameInfo> Games
        {
            get
            {
                return games;
            }

            // A null value becomes an empty list, and any game without a Status gets Installed or
            // UnInstall from its Installed flag.
            set
            {
                games = value ?? Enumerable.Empty<GameInfo>();

                games.Where(g => !g.Status.HasValue).ToList().ForEach(g =>
                {
                    g.Status = g.Installed ? GameStatusType.Installed : GameStatusType.UnInstall;
                });
            }
        }

        protected readonly IDataProtectionStorage dataProtectionStorage;

        public BaseLibrary(IDataProtectionStorage dataProtectionStorage)
        {
            this.dataProtectionStorage = dataProtectionStorage;
        }

        public event Action<Action> Connecting;
        public event Action<Action> GameLaunching;
        public event Action<IEnumerable<GameInfo>> GamesChanged;

        /// <summary>
        /// Loads the cache at most once, using a check before and after taking the semaphore so
        /// concurrent first callers do not read storage twice.
        /// </summary>
        public async Task LoadCacheAsync()
        {
            if (isReady)
            {
                return;
            }

            try
            {
                await this.gamesSemaphore.WaitAsync();

                // Another caller may have finished loading while this one waited on the semaphore.
                if (isReady)
                {
                    return;
                }

                // A failed read, or a null result that makes the Where below throw, drops into the
                // catch and leaves an empty list.
                this.games = await this.dataProtectionStorage.ReadAsync<IEnumerable<GameInfo>>(StorageKey);

                // Fills in Status the same way the Games setter does, because this assigns the
                // field directly and bypasses it.
                this.games.Where(g => !g.Status.HasValue).ToList().ForEach(g =>
                {
                    g.Status = g.Installed ? GameStatusType.Installed : GameStatusType.UnInstall;
                });
            }
            catch
            {
                this.games = Enumerable.Empty<GameInfo>();
            }
            finally
            {
                // Marked ready even after a failure, so a broken store gives an empty cache rather
                // than retrying on every call.
                isReady = true;
                this.gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// The returned task completes only when a Connecting subscriber runs the action; it then
        /// succeeds on an OK dialog result and faults with LoginLibraryFailed on any other result.
        /// </summary>
        public Task ConnectAsync(Dictionary<string, object> extra)
        {
            var tcs = new TaskCompletionSource<bool>();

            Connecting?.Invoke(() =>
            {
                using (var loginView = CreateLoginForm(extra))
                {
                    // The dialog is owned by the first open form of the application and is
                    // disposed when it closes.
                    if (loginView.ShowDialog(Application.OpenForms[0]) == DialogResult.OK)
                    {
                        tcs.SetResult(true);
                    }
                    else
                    {
                        tcs.SetException(new GameLibraryException(GameLibraryExceptionType.LoginLibraryFailed));
                    }
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Forgets every game that is not Installed, persists the smaller list, then runs the
        /// subclass hook outside the lock.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await LoadCacheAsync();

            try
            {
                await this.gamesSemaphore.WaitAsync();

                games = games.Where(gameInfo => gameInfo.Status == GameStatusType.Installed).ToList();

                await dataProtectionStorage.WriteAsync(StorageKey, games);
            }
            finally
            {
                this.gamesSemaphore.Release();
            }

            await OnDisconnectAsync();
        }      

        /// <summary>
        /// Queries the two abstract state checks in turn, then lets a subclass add further fields
        /// through AddMoreDetailAsync.
        /// </summary>
        public async Task<LibraryInfo> GetInfoAsync()
        {
            var info = new LibraryInfo
            {
                LibraryName = Name,
                IsConnected = await IsConnectedAsync(),
                IsInstalled = await IsEnabledAsync()
            };

            await AddMoreDetailAsync(info);

            return info;
        }

        public async Task<GameList> GetCachedGamesAsync()
        {
            await LoadCacheAsync();

            try
            {
                await this.gamesSemaphore.WaitAsync();

                // The list is always reported as complete, because it comes straight from the
                // cache.
                return new GameList()
                {
                    IsCompleted = true,
                    GamesMetadata = ConvertSpecialCharacters(games)
                };
            }
            finally
            {
                this.gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Checks that the library is enabled before loading the cache, then requires the game to
        /// exist and be Installed, or throws the matching GameLibraryException.
        /// </summary>
        public async Task<GameInfo> LaunchGameAsync(string id)
        {
            if (!await IsEnabledAsync())
            {
                throw new GameLibraryException(GameLibraryExceptionType.LibraryNotInstaled);
            }

            await this.LoadCacheAsync();

            try
            {
                await this.gamesSemaphore.WaitAsync();

                var playGame = this.games.FirstOrDefault(p => p.Id == id);

                if (playGame == null)
                {
                    throw new GameLibraryException(GameLibraryExceptionType.CannotFoundGame);
                }

                if (playGame.Status != GameStatusType.Installed)
                {
                    throw new GameLibraryException(GameLibraryExceptionType.PlayGameNotInstalled);
                }

                // Play statistics are updated and persisted before the subclass launches the game,
                // so a launch that throws still counts as a play; for example, a PlayCount of 3
                // becomes 4.
                playGame.LastActivity = DateTime.Now;

                playGame.PlayCount += 1;

                await dataProtectionStorage.WriteAsync(StorageKey, Games);

                // Awaited while the semaphore is still held, so other cache operations wait until
                // the subclass finishes launching.
                await OnGameLaunchingAsync(id);

                MetricsCollector.CollectPlayMetricsToUpe(playGame.Name, playGame.LibraryName, playGame.Id);

                return ConvertSpecialCharacters(playGame);
            }
            finally
            {
                this.gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Like the other entry points, this calls LoadCacheAsync first.
        /// </summary>
        public async Task<GameInfo> InstallGameAsync(string id)
        {
            if (!await IsEnabledAsync())
            {
                throw new GameLibraryException(GameLibraryExceptionType.LibraryNotInstaled);
            }

            await this.LoadCacheAsync();

            try
            {
                await this.gamesSemaphore.WaitAsync();

                var game = this.games.FirstOrDefault(g => g.Id == id);

                if(game == null)
                {
                    throw new GameLibraryException(GameLibraryExceptionType.CannotFoundGame);
                }

                // The subclass install runs first; if it throws, the status stays unchanged and
                // nothing is written.
                await this.ExecuteInstallAsync(id);

                // Installing stays until a later ScanAsync finds the game among the installed
                // games and moves it to Installed.
                game.Status = GameStatusType.Installing;

                await dataProtectionStorage.WriteAsync(StorageKey, games);

                return ConvertSpecialCharacters(game);
            }
            finally
            {
                this.gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Reconciles the cache with what the subclass reports as installed and raises GamesChanged
        /// with only the games that were added or changed. Example: cache A Installed, B UnInstall,
        /// C Installing; installed reports B and D. D is added, A becomes UnInstall, B becomes
        /// Installed, C is left as it is, and the event carries D, A and B. Errors are logged, not
        /// rethrown.
        /// </summary>
        public async Task ScanAsync()
        {
            try
            {
                await this.LoadCacheAsync();

                var installedGames = await this.GetInstalledGames();

                try
                {
                    await this.gamesSemaphore.WaitAsync();

                    // Games reported as installed that the cache has no entry for, matched by Id;
                    // null when the subclass returns null.
                    var newInstalledGames = installedGames?.Where(installedGame => !this.games.Any(g => g.Id == installedGame.Id))?.ToList();

                    // A null installed list counts as nothing installed, so every Installed game
                    // drops to UnInstall; ToList forces the Select to run now, because the status
                    // change happens inside it.
                    var unInstalledGames = this.games.Where(game => game.Status == GameStatusType.Installed && installedGames?.Any(g => g.Id == game.Id) != true)
                        .Select(game =>
                        {
                            game.Status = GameStatusType.UnInstall;

                            return game;
                        }).ToList();

                    // Catches games in any other status, including Installing, that now appear
                    // installed.
                    var toInstalledGames = this.games.Where(game => game.Status != GameStatusType.Installed && installedGames?.Any(g => g.Id == game.Id) == true)
                        .Select(game =>
                        {
                            game.Status = GameStatusType.Installed;

                            return game;
                        }).ToList();

                    IEnumerable<GameInfo> statusChangedGames = Enumerable.Empty<GameInfo>();

                    if (newInstalledGames != null)
                    {
                        statusChangedGames = statusChangedGames.Concat(newInstalledGames);

                        // New games are added as they are, without the Status defaulting that the
                        // Games setter applies.
                        this.games = games.Concat(newInstalledGames).ToList();
                    }

                    statusChangedGames = statusChangedGames.Concat(unInstalledGames).Concat(toInstalledGames).ToList();

                    // Storage is written and the event raised only when something changed.
                    if (statusChangedGames.Count() > 0)
                    {
                        await dataProtectionStorage.WriteAsync(StorageKey, games);

                        GamesChanged?.Invoke(ConvertSpecialCharacters(statusChangedGames));
                    }
                }
                finally
                {
                    this.gamesSemaphore.Release();
                }
            }
            catch (Exception e)
            {
                Logger.Exception($"{this.Name} monitor has error", e);
            }
        }

        protected virtual Task AddMoreDetailAsync(LibraryInfo info)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnDisconnectAsync()
        {
            return Task.CompletedTask;
        }

        protected void ExecuteLaunchingAction(Action action)
        {
            GameLaunching?.Invoke(action);
        }

        /// <summary>
        /// Copies the games through a JSON round trip and escapes double quotes in each Name, so
        /// Say "Hi" becomes Say \"Hi\". A null or empty input is returned as the same instance.
        /// </summary>
        protected IEnumerable<GameInfo> ConvertSpecialCharacters(IEnumerable<GameInfo> games)
        {
            if (games != null && games.Count() > 0)
            {
                return JsonConvert.DeserializeObject<List<GameInfo>>(JsonConvert.SerializeObject(games)).Select(game =>
                {
                    game.Name = game.Name.Replace("\"", "\\\"");

                    return game;
                }).ToList();
            }

            return games;
        }

        /// <summary>
        /// Single-game form of the copy and escaping above; null in gives null out.
        /// </summary>
        protected GameInfo ConvertSpecialCharacters(GameInfo game)
        {
            if (game == null)
            {
                return null;
            }

            GameInfo resultGame = JsonConvert.DeserializeObject<GameInfo>(JsonConvert.SerializeObject(game));

            resultGame.Name = resultGame.Name.Replace("\"", "\\\"");

            return resultGame;
        }

        /// <summary>
        /// Storage key under which this library's game list is saved.
        /// </summary>
        protected abstract string StorageKey { get; }

        public abstract string Name { get; }

        public abstract Task<bool> IsEnabledAsync();

        public abstract Task<bool> IsConnectedAsync();

        public abstract Task ShowGameInstallingStatusAsync(string id);

        public abstract Task<GameList> GetLatestGamesAsync();

        public abstract event Action<Action> GameInstalling;

        /// <summary>
        /// Builds the login dialog shown by ConnectAsync; it is disposed after ShowDialog returns.
        /// </summary>
        protected abstract Form CreateLoginForm(Dictionary<string, object> extra);

        protected abstract Task ExecuteInstallAsync(string id);

        /// <summary>
        /// Games the library currently sees as installed; ScanAsync compares them to the cache by
        /// Id.
        /// </summary>
        protected abstract Task<IEnumerable<GameInfo>> GetInstalledGames();

        protected abstract Task OnGameLaunchingAsync(string id);
    }
}
