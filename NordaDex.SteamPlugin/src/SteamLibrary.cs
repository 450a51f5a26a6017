using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Evritra.CertificateValidation;
using Microsoft.Win32;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Registry;
using NordaDex.Core.Storage;
using NordaDex.SteamPlugin.Model;
using NordaDex.SteamPlugin.View;
using Form = System.Windows.Forms.Form;

namespace NordaDex.SteamPlugin
{
    /// <summary>
    /// The Steam library: the signed-in account's owned games joined with the games installed in
    /// the Steam folder and its library folders (steamapps/appmanifest_&lt;appid&gt;.acf), launched
    /// and installed through steam.exe.
    /// </summary>
    public class SteamLibrary : BaseLibrary
    {
        /// <summary>
        /// Key under which the merged list is written to data protection storage; StorageKey
        /// returns the same value for the base class.
        /// </summary>
        private const string STEAM_DATA_PROTECTION_KEY = "SteamCachedData";
        private const string STEAM_EXE = "steam.exe";
        private readonly ISteamAccount steamAccount;
        private readonly IRegistry registry32;

        /// <summary>
        /// The "x86" key selects the registry implementation registered under that key, so the
        /// Steam install path is read from the 32-bit view.
        /// </summary>
        public SteamLibrary([PreferredParameter("x86")] IRegistry registry32, ISteamAccount steamAccount, IDataProtectionStorage dataProtectionStorage) : base(dataProtectionStorage)
        {
            this.registry32 = registry32;
            this.steamAccount = steamAccount;
        }

        /// <summary>
        /// Matches the "steam" key this library is registered under in the container, and is
        /// stamped as LibraryName on every game built here.
        /// </summary>
        public override string Name => "steam";

        protected override string StorageKey => STEAM_DATA_PROTECTION_KEY;

        /// <summary>
        /// Install actions are handed to subscribers rather than run here, so with no subscriber an
        /// install request starts nothing.
        /// </summary>
        public override event Action<Action> GameInstalling;

        public override Task<bool> IsEnabledAsync()
        {
            // Enabled only when the registry gives an install path and steam.exe exists there; the
            // checks are synchronous, so the task is already complete.
            var steamExe = GetSteamExePath();
            return Task.FromResult(!string.IsNullOrEmpty(steamExe) && File.Exists(steamExe));
        }

        public override async Task<bool> IsConnectedAsync() => await steamAccount.IsLoggedinAsync();

        protected override async Task OnDisconnectAsync() => await steamAccount.LogOutAsync();

        /// <summary>
        /// The extra data is not used; the form is tied to LoginPresenter through its binding
        /// attribute.
        /// </summary>
        protected override Form CreateLoginForm(Dictionary<string, object> extra) => new LoginForm();

        public override async Task<GameList> GetLatestGamesAsync()
        {
            // Awaited before Games is read under the semaphore, so the merge below works on
            // whatever the cache load left in Games.
            await LoadCacheAsync();
            // The disk scan runs outside the semaphore because it touches only the file system.
            var installed = GetInstalledApps();
            IEnumerable<SteamAppInfo> webApps = null;
            GameLibraryExceptionType? errType = null;
            // Only GameLibraryException is absorbed: its reason is recorded, webApps stays null
            // and installed games can still be returned, while any other exception from the
            // account propagates.
            try
            {
                webApps = await steamAccount.GetWebAppsAsync();
            }
            catch (GameLibraryException e)
            {
                errType = e.Reason;
            }

            try
            {
                await gamesSemaphore.WaitAsync();
                // A null web list, as after a fetch error, yields no owned games.
                var owned = (webApps ?? Enumerable.Empty<SteamAppInfo>()).Select(ToGameInfo).ToList();
                // Installed apps whose ids are not among the owned ones become plain installed
                // entries, e.g. owned {440} and installed {440, 570} give 440 from the web plus a
                // new entry for 570, and CombineGames then marks 440 Installed.
                var installedOnly = installed.Where(app => !owned.Any(game => game.Id == app.Key)).Select(app => NewInstalledGame(app.Key, app.Value));
                var allGames = CombineGames(owned.Concat(installedOnly), Games, installed.Keys);
                // After a fetch error only entries whose merged status is Installed are kept, so
                // owned-only and Installing entries drop out.
                Games = errType == null ? allGames : allGames.Where(game => game.Status == GameStatusType.Installed).ToList();
                // The filtered list is what gets stored, so after a fetch error the cache also
                // loses the owned-only entries until a later fetch succeeds.
                await dataProtectionStorage.WriteAsync(STEAM_DATA_PROTECTION_KEY, Games);
                // IsCompleted is true on both paths; ErrorType carries the fetch failure, if any,
                // next to the installed games.
                return new GameList
                {
                    ErrorType = errType,
                    IsCompleted = true,
                    GamesMetadata = ConvertSpecialCharacters(Games)
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        public override async Task ShowGameInstallingStatusAsync(string id) => await ExecuteInstallAsync(id);

        protected override async Task ExecuteInstallAsync(string id)
        {
            var steamExe = await CheckSteamExe(id);
            // CheckSteamExe exceptions surface before the event is raised; subscribers receive the
            // action that starts steam.exe.
            GameInstalling?.Invoke(() => Start(steamExe, "steam://install/" + id));
        }

        protected override async Task OnGameLaunchingAsync(string id)
        {
            var steamExe = await CheckSteamExe(id);
            // The launch URI uses the checked numeric id and runs through the base class's
            // launching action.
            ExecuteLaunchingAction(() => Start(steamExe, "steam://rungameid/" + id));
        }

        protected override async Task<IEnumerable<GameInfo>> GetInstalledGames()
        {
            var installed = GetInstalledApps();
            try
            {
                await gamesSemaphore.WaitAsync();
                // Each installed app is taken from Games when an entry with its id exists, keeping
                // web and cached fields, otherwise built from the manifest name; Games may be null
                // here.
                return installed.Select(app => Games?.FirstOrDefault(game => game.Id == app.Key) ?? NewInstalledGame(app.Key, app.Value)).ToList();
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        private GameInfo ToGameInfo(SteamAppInfo app)
        {
            // Parsing is culture-invariant and a missing or unparsable value leaves hours at 0;
            // "12.5" gives a Playtime of 45000 seconds.
            double.TryParse(app.HoursForever, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hours);
            // Every web app starts as UnInstall until CombineGames finds its id on disk; a
            // LastPlayed of null or 0 gives no LastActivity, otherwise the Unix seconds become
            // local time.
            return new GameInfo
            {
                Id = app.AppId.ToString(),
                Name = app.Name,
                LibraryName = Name,
                Icon = app.Logo,
                Owned = app.Owned,
                Playtime = (long)(hours * 3600),
                LastActivity = app.LastPlayed > 0 ? DateTimeOffset.FromUnixTimeSeconds(app.LastPlayed.Value).LocalDateTime : (DateTime?)null,
                Platforms = new List<string> { "Windows" },
                Status = GameStatusType.UnInstall
            };
        }

        private GameInfo NewInstalledGame(string id, string name)
        {
            // Entries found only on disk carry the manifest name and no playtime, icon or
            // activity.
            return new GameInfo { Id = id, Name = name, LibraryName = Name, Installed = true, Status = GameStatusType.Installed, Platforms = new List<string> { "Windows" } };
        }

        /// <summary>Keeps play counts, the latest activity and an Installing status from the cache.</summary>
        private static List<GameInfo> CombineGames(IEnumerable<GameInfo> games, IEnumerable<GameInfo> oldGames, IEnumerable<string> installedIds)
        {
            return games.Select(game =>
            {
                // Cached entries are matched by id; a null cache skips this merge.
                var oldGame = oldGames?.FirstOrDefault(old => old.Id == game.Id);
                if (oldGame != null)
                {
                    // Only an Installing status is carried over from the cache; any other cached
                    // status gives way to the fresh one.
                    game.Status = oldGame.Status == GameStatusType.Installing ? oldGame.Status : game.Status;
                    game.PlayCount = oldGame.PlayCount;
                    // The later activity wins: cached 10:00 against fresh 09:00 keeps 10:00, a
                    // fresh null takes the cached value, and a cached null keeps the fresh one
                    // because the lifted comparison is false.
                    game.LastActivity = oldGame.LastActivity > game.LastActivity || game.LastActivity == null ? oldGame.LastActivity : game.LastActivity;
                }

                // Being on disk overrides everything, including a cached Installing status.
                if (installedIds.Contains(game.Id))
                {
                    game.Status = GameStatusType.Installed;
                }

                // Installed is derived from the final status, so the flag and the status agree on
                // every returned game.
                game.Installed = game.Status == GameStatusType.Installed;
                return game;
            }).ToList();
        }

        private string GetSteamExePath()
        {
            // An empty string stands for a missing registry value; whether the file exists is not
            // checked here.
            return registry32.Read(RegistryHive.LocalMachine, Constants.STEAM_REGISTRY_PATH, Constants.STEAM_INSTALLED_KEY, out string installPath)
                ? Path.Combine(installPath, STEAM_EXE)
                : string.Empty;
        }

        /// <summary>The installed games' app ids and names, from the app manifests of every library folder.</summary>
        private Dictionary<string, string> GetInstalledApps()
        {
            var apps = new Dictionary<string, string>();
            var steamExe = GetSteamExePath();
            if (string.IsNullOrEmpty(steamExe))
            {
                return apps;
            }

            var steamPath = Path.GetDirectoryName(steamExe);
            var folders = new List<string> { steamPath };
            var libraryFolders = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFolders))
            {
                // Captures both "path" entries and numeric-keyed entries and collapses the file's
                // doubled backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary.
                folders.AddRange(Regex.Matches(File.ReadAllText(libraryFolders), @"""(?:path|\d+)""\s+""([^""]+)""")
                    .Cast<Match>().Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
            }

            // Distinct drops exact duplicate paths; an app found in two folders is still kept
            // once, through the id check below.
            foreach (var folder in folders.Distinct())
            {
                var steamApps = Path.Combine(folder, "steamapps");
                if (!Directory.Exists(steamApps))
                {
                    continue;
                }

                foreach (var manifest in Directory.GetFiles(steamApps, "appmanifest_*.acf"))
                {
                    try
                    {
                        var text = File.ReadAllText(manifest);
                        // Only the first appid and name pairs are taken, case-insensitively; an
                        // app with no readable name is listed under its id.
                        var appId = Regex.Match(text, @"""appid""\s+""(\d+)""", RegexOptions.IgnoreCase);
                        var name = Regex.Match(text, @"""name""\s+""([^""]*)""", RegexOptions.IgnoreCase);
                        if (appId.Success && !apps.ContainsKey(appId.Groups[1].Value))
                        {
                            apps.Add(appId.Groups[1].Value, name.Success ? name.Groups[1].Value : appId.Groups[1].Value);
                        }
                    }
                    catch (IOException e)
                    {
                        // An unreadable manifest is logged and skipped so the other apps are still
                        // listed; exceptions other than IOException are not caught here.
                        Logger.Exception("Read steam manifest " + manifest + " fail", e);
                    }
                }
            }

            return apps;
        }

        /// <summary>The Steam client, when it is there and trusted as Battle.net's client is; the app id must be a number.</summary>
        private async Task<string> CheckSteamExe(string id)
        {
            var steamExe = GetSteamExePath();
            if (string.IsNullOrEmpty(steamExe) || !File.Exists(steamExe))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotInstalled);
            }

            // The trust check runs on a worker thread so the blocking file validation does not
            // hold the caller's thread.
            var trustStatus = await Task.Run(() => FileValidator.GetTrustStatus(steamExe));
            if (trustStatus != TrustStatus.IsValid && trustStatus != TrustStatus.TrustedRoot)
            {
                throw new GameLibraryException(GameLibraryExceptionType.FailToStart);
            }

            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"^\d+$"))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotFound);
            }

            return steamExe;
        }

        private static void Start(string steamExe, string uri)
        {
            try
            {
                // steam.exe gets the URI as its argument; a failed start is logged and not
                // rethrown, so callers see no error.
                Process.Start(steamExe, uri);
            }
            catch (Exception e)
            {
                Logger.Exception("Start steam with " + uri + " fail", e);
            }
        }
    }
}
