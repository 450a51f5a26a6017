/*
 * Builds the Epic game list from two sources: the account's owned items, each filled in from the
 * store's search and product pages, and the games that the launcher's local manifests list as
 * installed. GetLatestGamesAsync merges both with the cached list under gamesSemaphore, keeping
 * local play counts, last activity and an Installing status, and writes the result back to
 * protected storage. When the account cannot be read, the list narrows to installed games. Launch
 * and install both find the launcher from its URI protocol's registry command, check its trust
 * status and the app name, then start it with a launcher URI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Evritra.CertificateValidation;
using Microsoft.Win32;
using Newtonsoft.Json;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Http;
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Registry;
using NordaDex.Core.Storage;
using NordaDex.EpicPlugin.Model;
using NordaDex.EpicPlugin.View;
using Form = System.Windows.Forms.Form;

namespace NordaDex.EpicPlugin
{
    /// <summary>
    /// The Epic library: the account's owned items with their play time and store details, joined
    /// with the games the launcher's manifests say are installed; launched and installed through
    /// the launcher's URI.
    /// </summary>
    public class EpicLibrary : BaseLibrary
    {
        /// <summary>
        /// Storage key for the cached game list. StorageKey exposes it, and GetLatestGamesAsync
        /// writes the merged list under it.
        /// </summary>
        private const string EPIC_DATA_PROTECTION_KEY = "EpicCachedData";
        private const string EPIC_LAUNCHER_REGISTRY_PATH = @"SOFTWARE\Epic Games\EpicGamesLauncher";
        private const string EPIC_APPDATA_KEYNAME = "AppDataPath";
        /// <summary>
        /// Command of the launcher's URI protocol. GetLauncherPath takes the executable from its
        /// default value.
        /// </summary>
        private const string EPIC_PROTOCOL_REGISTRY_PATH = @"SOFTWARE\Classes\com.epicgames.launcher\shell\open\command";
        private const string EPIC_GRAPHQL_URL = "https://graphql.epicgames.com/graphql";
        private const string EPIC_PRODUCT_URL_FORMAT = "https://store-content.ak.epicgames.com/api/en-US/content/products/{0}";
        /// <summary>
        /// Store search that returns each match's title, id, slug and url. GetGameInfoAsync uses
        /// title and productSlug.
        /// </summary>
        private const string EPIC_SEARCH_QUERY = "query searchStoreQuery($keywords: String, $country: String!, $locale: String) { Catalog { searchStore(keywords: $keywords, country: $country, locale: $locale) { elements { title id productSlug url } } } }";

        private readonly IEpicAccount epicAccount;
        private readonly IHttpClient httpClient;
        /// <summary>
        /// The 32-bit registry view, chosen through the "x86" preferred parameter. Both launcher
        /// keys are read through it.
        /// </summary>
        private readonly IRegistry registry32;

        public EpicLibrary([PreferredParameter("x86")] IRegistry registry32, IEpicAccount epicAccount, IHttpClient httpClient, IDataProtectionStorage dataProtectionStorage) : base(dataProtectionStorage)
        {
            this.registry32 = registry32;
            this.epicAccount = epicAccount;
            this.httpClient = httpClient;
        }

        public override string Name => "epic";

        protected override string StorageKey => EPIC_DATA_PROTECTION_KEY;

        /// <summary>
        /// Subscribers receive an action that starts the install, not a started install. With no
        /// subscriber, nothing is launched.
        /// </summary>
        public override event Action<Action> GameInstalling;

        public override Task<bool> IsEnabledAsync()
        {
            var launcher = GetLauncherPath();
            return Task.FromResult(!string.IsNullOrEmpty(launcher) && File.Exists(launcher));
        }

        public override async Task<bool> IsConnectedAsync() => await epicAccount.IsLoggedinAsync();

        protected override async Task OnDisconnectAsync() => await epicAccount.LogOutAsync();

        protected override Form CreateLoginForm(Dictionary<string, object> extra) => new LoginForm();

        public override async Task<GameList> GetLatestGamesAsync()
        {
            await LoadCacheAsync();
            var installed = GetInstalledManifests();
            var owned = new List<GameInfo>();
            // Stays null unless the account calls fail. In that case owned holds only the games
            // added before the failure.
            GameLibraryExceptionType? errType = null;
            try
            {
                var playTimes = await epicAccount.GetPlayTimeAsync();
                foreach (var app in await epicAccount.GetOwnedAppsAsync())
                {
                    // Play time is matched on AppName. An item with no record gets a null play
                    // time.
                    owned.Add(await GetGameInfoAsync(app, playTimes.FirstOrDefault(p => p.AppName == app.AppName)));
                }
            }
            catch (GameLibraryException e)
            {
                // Only GameLibraryException is caught; EpicAccount turns its HTTP and JSON errors
                // into this type, and anything else propagates.
                errType = e.Reason;
            }

            try
            {
                await gamesSemaphore.WaitAsync();
                // Manifests with no owned game of the same id become installed-only entries. If
                // the account failed before adding anything, every manifest lands here.
                var installedOnly = installed.Where(manifest => !owned.Any(game => game.Id == manifest.AppName)).Select(NewInstalledGame);
                var allGames = CombineGames(owned.Concat(installedOnly), Games, installed.Select(manifest => manifest.AppName));
                // After an account error, the list and the cache keep only games with Installed
                // status, so uninstalled and Installing entries are dropped.
                Games = errType == null ? allGames : allGames.Where(game => game.Status == GameStatusType.Installed).ToList();
                // The cache is written while the semaphore is still held, so it matches the Games
                // that are returned.
                await dataProtectionStorage.WriteAsync(EPIC_DATA_PROTECTION_KEY, Games);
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
            var launcher = await CheckLauncher(id);
            // CheckLauncher throws before the event is raised, so a failed check never reaches
            // subscribers.
            GameInstalling?.Invoke(() => Start(launcher, $"com.epicgames.launcher://apps/{id}?action=install"));
        }

        protected override async Task OnGameLaunchingAsync(string id)
        {
            var launcher = await CheckLauncher(id);
            ExecuteLaunchingAction(() => Start(launcher, $"com.epicgames.launcher://apps/{id}?action=launch"));
        }

        protected override async Task<IEnumerable<GameInfo>> GetInstalledGames()
        {
            var installed = GetInstalledManifests();
            try
            {
                await gamesSemaphore.WaitAsync();
                // A cached entry is returned as it stands. Only manifests with no cached entry get
                // a new installed game.
                return installed.Select(manifest => Games?.FirstOrDefault(game => game.Id == manifest.AppName) ?? NewInstalledGame(manifest)).ToList();
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>An owned item with its play time and the details of its store product page.</summary>
        private async Task<GameInfo> GetGameInfoAsync(EpicAppInfo app, EpicAppInfo playTime)
        {
            // Starts as not installed. CombineGames sets Installed when a manifest matches the id.
            var game = new GameInfo
            {
                Id = app.AppName,
                Name = app.Title,
                LibraryName = Name,
                Owned = app.Owned,
                Playtime = playTime?.TotalTime,
                Status = GameStatusType.UnInstall
            };

            try
            {
                // Searches the US store in en-US by the account title. Failures land in the catch
                // below.
                var search = await httpClient.PostAsync<EpicGraphQLQueryResponse, object>(new Uri(EPIC_GRAPHQL_URL), new
                {
                    query = EPIC_SEARCH_QUERY,
                    variables = new { keywords = app.Title, country = "US", locale = "en-US" }
                });
                var elements = search?.data?.Catalog?.searchStore?.elements;
                // Prefers a case-insensitive exact title match, else the first result. For title
                // "Foo" and results "Foo Deluxe" and "foo", the second is chosen.
                var element = elements?.FirstOrDefault(e => string.Equals(e.title, app.Title, StringComparison.OrdinalIgnoreCase)) ?? elements?.FirstOrDefault();
                // With no slug, the game keeps only its account fields.
                if (string.IsNullOrEmpty(element?.productSlug))
                {
                    return game;
                }

                var product = await httpClient.GetAsync<ProductResponse>(new Uri(string.Format(EPIC_PRODUCT_URL_FORMAT, element.productSlug)), null);
                // Prefers the first page that has an about section, so description and developer
                // data are found when any page holds them.
                var page = product?.pages?.FirstOrDefault(p => p.data?.about != null) ?? product?.pages?.FirstOrDefault();
                var data = page?.data;
                game.Name = product?.productName ?? game.Name;
                game.Description = data?.about?.description;
                // The meta developer list wins; otherwise a lone developer attribution becomes a
                // one-item list.
                game.Developers = data?.meta?.developer ?? (data?.about?.developerAttribution != null ? new List<string> { data.about.developerAttribution } : null);
                // DateTime.MinValue, an unset date, is treated as no release date.
                game.ReleaseDate = data?.meta != null && data.meta.releaseDate != DateTime.MinValue ? data.meta.releaseDate : (DateTime?)null;
                game.Platforms = data?.meta?.platform;
                game.Genres = data?.meta?.tags;
                game.Icon = data?.about?.image?.src ?? data?.hero?.portraitBackgroundImageUrl;
                game.BackgroundImage = data?.hero?.backgroundImageUrl;
                game.Images = page?._images_;
            }
            catch (Exception e) when (e is CustomHttpException || e is System.Net.Http.HttpRequestException || e is JsonException)
            {
                Logger.Exception("Get epic details of " + app.AppName + " fail", e);
            }

            return game;
        }

        private GameInfo NewInstalledGame(EpicManifest manifest)
        {
            // An installed game the account does not list: it is not marked owned and has no play
            // time.
            return new GameInfo { Id = manifest.AppName, Name = manifest.DisplayName, LibraryName = Name, Installed = true, Status = GameStatusType.Installed };
        }

        /// <summary>Keeps play counts, the last activity and an Installing status from the cache.</summary>
        private static List<GameInfo> CombineGames(IEnumerable<GameInfo> games, IEnumerable<GameInfo> oldGames, IEnumerable<string> installedIds)
        {
            return games.Select(game =>
            {
                var oldGame = oldGames?.FirstOrDefault(old => old.Id == game.Id);
                if (oldGame != null)
                {
                    // A cached Installing status survives a refresh until a manifest appears. For
                    // example, a game cached as Installing with no manifest stays Installing, with
                    // Installed false.
                    game.Status = oldGame.Status == GameStatusType.Installing ? oldGame.Status : game.Status;
                    // Play count and last activity come only from the cache; the account data does
                    // not carry them.
                    game.PlayCount = oldGame.PlayCount;
                    game.LastActivity = oldGame.LastActivity;
                }

                if (installedIds.Contains(game.Id))
                {
                    game.Status = GameStatusType.Installed;
                }

                game.Installed = game.Status == GameStatusType.Installed;
                return game;
            }).ToList();
        }

        /// <summary>The launcher's executable, from the command of its URI protocol.</summary>
        private string GetLauncherPath()
        {
            // string.Empty names the key's default value. A missing key or value gives an empty
            // path.
            if (!registry32.Read(RegistryHive.LocalMachine, EPIC_PROTOCOL_REGISTRY_PATH, string.Empty, out string command))
            {
                return string.Empty;
            }

            // Takes the quoted first token, else the first unquoted one: "C:\Launcher\app.exe" %1
            // gives C:\Launcher\app.exe. With no match, both groups fail and group 2's empty Value
            // is returned.
            var match = Regex.Match(command, @"^\s*""([^""]+)""|^\s*(\S+)");
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        /// <summary>The installed games (not add-ons) that the launcher's .item manifests list.</summary>
        private List<EpicManifest> GetInstalledManifests()
        {
            var manifests = new List<EpicManifest>();
            // Manifests live in a Manifests folder under the launcher's AppDataPath. If either is
            // missing, there are no installed games.
            if (!registry32.Read(RegistryHive.LocalMachine, EPIC_LAUNCHER_REGISTRY_PATH, EPIC_APPDATA_KEYNAME, out string appDataPath)
                || !Directory.Exists(Path.Combine(appDataPath, "Manifests")))
            {
                return manifests;
            }

            foreach (var file in Directory.GetFiles(Path.Combine(appDataPath, "Manifests"), "*.item"))
            {
                try
                {
                    var manifest = JsonConvert.DeserializeObject<EpicManifest>(File.ReadAllText(file));
                    // Keeps entries that are in the games category, are their own main game (which
                    // leaves out add-ons) and have an app name.
                    if (manifest?.AppCategories?.Contains("games") == true && manifest.MainGameAppName == manifest.AppName && !string.IsNullOrEmpty(manifest.AppName))
                    {
                        manifests.Add(manifest);
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    Logger.Exception("Read epic manifest " + file + " fail", e);
                }
            }

            return manifests;
        }

        /// <summary>The launcher, when it is there and trusted as Battle.net's client is; the app name must be a plain name.</summary>
        private async Task<string> CheckLauncher(string id)
        {
            // Each failed check throws its own reason: no launcher gives GameNotInstalled, a bad
            // trust status gives FailToStart, and a bad id gives GameNotFound.
            var launcher = GetLauncherPath();
            if (string.IsNullOrEmpty(launcher) || !File.Exists(launcher))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotInstalled);
            }

            // The trust check runs on the thread pool, off the caller's thread.
            var trustStatus = await Task.Run(() => FileValidator.GetTrustStatus(launcher));
            if (trustStatus != TrustStatus.IsValid && trustStatus != TrustStatus.TrustedRoot)
            {
                throw new GameLibraryException(GameLibraryExceptionType.FailToStart);
            }

            // Ids are limited to word characters, hyphens and dots, so an id cannot add query or
            // path parts to the URI. For example, "abc-1.2" passes and "abc?x=1" fails.
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"^[\w\-\.]+$"))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotFound);
            }

            return launcher;
        }

        private static void Start(string launcher, string uri)
        {
            try
            {
                Process.Start(launcher, uri);
            }
            catch (Exception e)
            {
                // A failed start is only logged, so the caller sees no error.
                Logger.Exception("Start epic launcher with " + uri + " fail", e);
            }
        }
    }
}
