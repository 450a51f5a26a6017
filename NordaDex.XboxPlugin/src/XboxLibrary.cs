/*
 * Builds the Xbox game list by merging three sources: games from the account's web service,
 * Store-signed packages installed for the current user, and games cached in protected storage.
 * GetLatestGamesAsync drives this. It reads installed packages, resolves their metadata through
 * GetInstalledApps, and converts everything to GameInfo in CombineApps. It then merges the result
 * into the cached Games list under gamesSemaphore. A map from game id to product id is collected
 * during conversion and persisted. Later, ExecuteInstallAsync uses that map to open the gaming
 * app's store page. Launching and installing are handed off as delegates rather than run directly.
 */
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;
using NordaDex.XboxPlugin.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Management.Deployment;
using Windows.System;

namespace NordaDex.XboxPlugin
{
    public class XboxLibrary : BaseLibrary
    {
        private readonly IXboxAccount xboxAccount;
        /// <summary>
        /// Used as an async lock: with a count of one, only one caller at a time can read or change
        /// mapProductIds or write it to storage.
        /// </summary>
        private SemaphoreSlim productsSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Async lock for localAppMetadatas and the stored "XboxAppsCachedData" list, so a read
        /// cannot see a half-replaced cache.
        /// </summary>
        private SemaphoreSlim metadatasSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps a game id to the store product id used to build the install URI. Entries are added
        /// during game conversion and by GetProductId's web lookup, and the whole map is persisted
        /// under "XboxProductIds".
        /// </summary>
        private Dictionary<string, string> mapProductIds = new Dictionary<string, string>();
        /// <summary>
        /// In-memory copy of the stored app metadata. It is refilled from storage whenever it is
        /// null or empty.
        /// </summary>
        private IEnumerable<GameMetadata> localAppMetadatas;

        public XboxLibrary(IDataProtectionStorage dataProtectionStorage, IXboxAccount xboxAccount) : base(dataProtectionStorage)
        {
            this.xboxAccount = xboxAccount;
        }

        protected override string StorageKey => "XboxCachedData";

        protected override System.Windows.Forms.Form CreateLoginForm(Dictionary<string, object> extra)
        {
            return new LoginForm();
        }

        public override string Name => "xbox";

        public override event Action<Action> GameInstalling;

        protected override async Task OnDisconnectAsync()
        {
            await xboxAccount.LogOutAsync();
        }

        public override async Task<bool> IsConnectedAsync()
        {
            return await xboxAccount.IsLoggedinAsync();
        }

        public override Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(true);
        }

        public override async Task ShowGameInstallingStatusAsync(string id)
        {
            await ExecuteInstallAsync(id);
        }

        protected override Task OnGameLaunchingAsync(string id)
        {
            // Family names are compared exactly here, so the id must be a package family name as
            // set by GetGameInfo for installed games.
            var package = GetLocalUWPPackages().FirstOrDefault(p => p.Id.FamilyName == id);
            if (package == null)
            {
                throw new GameLibraryException(GameLibraryExceptionType.NoInstalledPackage);
            }

            // The launch itself runs inside the delegate handed to the base class. Failures there
            // are only logged, while a missing package is reported by throwing before the handoff.
            ExecuteLaunchingAction(async () =>
            {
                try
                {
                    // Only the first app list entry of the package is launched; packages with
                    // several entries open their first one.
                    var entries = await package.GetAppListEntriesAsync();
                    var entry = entries.FirstOrDefault();
                    await entry?.LaunchAsync();
                }
                catch (Exception ex)
                {
                    Logger.Exception($"Launching xbox: {package.DisplayName} fail", ex);
                }
            });

            return Task.CompletedTask;
        }

        public override async Task<GameList> GetLatestGamesAsync()
        {
            // The cache is loaded before the login check so that a logged-out user still gets the
            // previously stored games, flagged with LoginRequired.
            await LoadCacheAsync();
            if (!await xboxAccount.IsLoggedinAsync())
            {
                return new GameList()
                {
                    IsCompleted = false,
                    GamesMetadata = ConvertSpecialCharacters(Games.ToList()),
                    ErrorType = GameLibraryExceptionType.LoginRequired,
                };
            }

            GameLibraryExceptionType? errType = null;
            List<GameMetadata> webApps = null;

            // Get All available Apps from web service
            try
            {
                // A web failure is recorded rather than rethrown, so installed games are still
                // merged and returned, with IsCompleted set to false.
                webApps = await xboxAccount.GetWebApps();
            }
            catch (GameLibraryException ex)
            {
                errType = ex.Reason;
            }

            // The package list is materialized once and reused by both GetInstalledApps and
            // CombineApps, so they see the same snapshot.
            var installedPackages = GetLocalUWPPackages();

            // Get All installed apps
            var installedGameApps = await GetInstalledApps(installedPackages);
                
            var xboxGames = await CombineApps(webApps, installedGameApps, installedPackages);
            // Persists the product ids that GetGameInfo collected while CombineApps converted each
            // app.
            await WriteProductIdsMap();

            try
            {
                await gamesSemaphore.WaitAsync();
                // Merging and replacing Games happen under the lock, so concurrent refreshes and
                // GetInstalledGames do not interleave on the cached list.
                Games = await CombineGames(Games.ToList(), xboxGames.ToList());
                return new GameList()
                {
                    IsCompleted = errType == null,
                    GamesMetadata = ConvertSpecialCharacters(Games),
                    ErrorType = errType
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Joins web and installed metadata into GameInfo objects, attaching the matching installed
        /// package when there is one. Web apps are listed first, so when both sources yield the
        /// same Id, the web-derived entry is the one the final GroupBy keeps.
        /// </summary>
        private async Task<IEnumerable<GameInfo>> CombineApps(IEnumerable<GameMetadata> webApps, IEnumerable<GameMetadata> installedGameApps, IEnumerable<Package> installedPackages)
        {
            // combines apps
            var installedGamePackages = installedPackages.Where(p => installedGameApps.Select(q => q.Id).Contains(p.Id.FamilyName)).ToList();
            // A failed web call leaves webApps null, which is treated as an empty list.
            IEnumerable<GameMetadata> allApps = webApps != null ? webApps : Enumerable.Empty<GameMetadata>();
            if (installedGameApps?.Count() > 0)
            {
                allApps = allApps.Concat(installedGameApps);
            }

            var gameInfos = new List<GameInfo>();
            foreach (var metadata in allApps)
            {
                // The package is matched case-insensitively here, although installedGamePackages
                // was filtered with an exact Contains on ids.
                var package = installedGamePackages?.FirstOrDefault(p => p.Id.FamilyName.ToUpperInvariant() == metadata.Id.ToUpperInvariant());
                gameInfos.Add(await GetGameInfo(metadata, package));
            }

            // Grouping by Id is case-sensitive and keeps the first item of each group. For
            // example, web "A_x" and installed "A_x" collapse to one entry, while "A_x" and "a_x"
            // stay separate.
            return gameInfos.GroupBy(p => p.Id).Select(p => p.First());
        }

        /// <summary>
        /// Returns metadata for installed packages of type "Game". It keeps the stored metadata
        /// list current by fetching details for new packages and, when isUpdateGameApps is true,
        /// refreshing every stored game entry.
        /// </summary>
        private async Task<IEnumerable<GameMetadata>> GetInstalledApps(IEnumerable<Package> installedPackages, bool isUpdateGameApps = true)
        {
            var hasNewApps = false;
            IEnumerable<GameMetadata> appMetadatas = null;
            try
            {
                appMetadatas = await ReadAppMetadatas();
                // With no stored metadata, details for every installed package are fetched and the
                // result is always written back.
                if (!(appMetadatas?.Count() > 0))
                {
                    hasNewApps = true;
                    var gameIds = installedPackages.Select(p => p.Id.FamilyName);
                    appMetadatas = await xboxAccount.GetWebAppDetails(gameIds);
                }
                else
                {
                    // install new uwp games
                    var newGameIds = installedPackages.Select(p => p.Id.FamilyName).Where(p => !appMetadatas.Select(q => q.Id).Contains(p));

                    // update the old game apps
                    var oldGameIds = isUpdateGameApps ? appMetadatas.Where(p => p.Type == "Game").Select(q => q.Id) : Enumerable.Empty<string>();

                    // For example, with stored entries {A: Game, B: App} and installed packages A,
                    // B and C, the ids requested are C (new) plus A (refresh). B is kept as
                    // stored.
                    var gameAppIds = newGameIds.Concat(oldGameIds);

                    var newMetadatas = await xboxAccount.GetWebAppDetails(gameAppIds);
                    if (newMetadatas.Count > 0)
                    {
                        hasNewApps = true;
                    }

                    // Refreshed games replace their old entries. A game the web lookup no longer
                    // returns is dropped from the list.
                    appMetadatas = appMetadatas.Where(p => !oldGameIds.Contains(p.Id)).Concat(newMetadatas).ToList();
                }

                if (hasNewApps)
                {
                    await WriteAppMetadatas(appMetadatas);
                }
            }
            catch (GameLibraryException ex)
            {
                // Lookup failures are logged and whatever metadata was read so far is still
                // filtered and returned; any other exception propagates.
                Logger.Exception($"Gat {Name} installed apps exception", ex);
            }

            return (appMetadatas ?? Enumerable.Empty<GameMetadata>())
                .Where(p => p.Type == "Game" && installedPackages.Select(q => q.Id.FamilyName).Contains(p.Id)).ToList();
        }

        private async Task<IEnumerable<GameMetadata>> ReadAppMetadatas()
        {
            try
            {
                await metadatasSemaphore.WaitAsync();
                if (!(localAppMetadatas?.Count() > 0))
                {
                    localAppMetadatas = await dataProtectionStorage.ReadAsync<List<GameMetadata>>("XboxAppsCachedData");
                }

                // The JSON round trip returns an independent copy, so callers can change or
                // replace the list without touching localAppMetadatas.
                return JsonConvert.DeserializeObject<List<GameMetadata>>(JsonConvert.SerializeObject(localAppMetadatas));
            }
            finally
            {
                metadatasSemaphore.Release();
            }
        }

        private async Task WriteAppMetadatas(IEnumerable<GameMetadata> metadatas)
        {
            try
            {
                await metadatasSemaphore.WaitAsync();
                // An empty list is not written, so the stored metadata and the in-memory copy stay
                // as they were.
                if (metadatas.Count() > 0)
                {
                    localAppMetadatas = metadatas;
                    await dataProtectionStorage.WriteAsync("XboxAppsCachedData", metadatas);
                }
            }
            finally
            {
                metadatasSemaphore.Release();
            }
        }

        /// <summary>
        /// Merges freshly built games into the cached list and persists the result. Cached games
        /// missing from the new list are kept but marked not installed and Idle, and new ids are
        /// appended. Ids are matched case-insensitively.
        /// </summary>
        private async Task<List<GameInfo>> CombineGames(List<GameInfo> oldGames, List<GameInfo> newGames)
        {
            try
            {
                // With no cached games, the new list is stored and returned as is.
                if (oldGames.Count() == 0)
                {
                    await dataProtectionStorage.WriteAsync("XboxCachedData", newGames);
                    return newGames;
                }

                foreach (var info in newGames)
                {
                    if (!oldGames.Any(p => p.Id.ToUpperInvariant() == info.Id.ToUpperInvariant()))
                    {
                        oldGames.Add(info);
                    }
                }

                foreach (var oldInfo in oldGames)
                {
                    var newInfo = newGames.FirstOrDefault(p => p.Id.ToUpperInvariant() == oldInfo.Id.ToUpperInvariant());
                    if (newInfo == null)
                    {
                        oldInfo.Installed = false;
                        oldInfo.Status = GameStatusType.Idle;

                        continue;
                    }

                    oldInfo.Installed = newInfo.Installed;
                    oldInfo.Status = newInfo.Status;

                    // A missing last-played time does not erase the one already cached.
                    if (newInfo.LastActivity != null)
                    {
                        oldInfo.LastActivity = newInfo.LastActivity;
                    }
                }

                await dataProtectionStorage.WriteAsync("XboxCachedData", oldGames);
                return oldGames;
            }
            catch (Exception ex)
            {
                Logger.Exception("Throw an exception when update game cache", ex);
                // On any failure, the fresh list is returned instead of the partly updated cached
                // one.
                return newGames;
            }
        }

        /// <summary>
        /// Builds a GameInfo from web metadata, from an installed package, or from both. Package
        /// data overrides the id, version and install state, and supplies an icon when the metadata
        /// has none. Returns null only when both inputs are null.
        /// </summary>
        private async Task<GameInfo> GetGameInfo(GameMetadata metadata, Package package)
        {
            if (metadata == null && package == null)
            {
                return null;
            }

            GameInfo info = new GameInfo();
            info.Owned = true;
            info.Installed = false;
            info.Status = GameStatusType.Idle;
            if (metadata != null)
            {
                info.Name = metadata.Name;
                info.Id = metadata.Id;
                info.LibraryName = Name;
                info.ReleaseDate = metadata.Detail?.ReleaseDate;
                info.Platforms = metadata.Devices;
                info.Developers = new List<string>() { metadata.Detail?.DeveloperName };
                info.Genres = metadata.Detail?.Genres;
                info.LastActivity = metadata.HistoryData?.LastTimePlayed;
                info.BackgroundImage = metadata.DisplayImage;
                info.Images = metadata.Images?.Where(p => p.Type == "Screenshot").Select(p => p.Url).Distinct().ToList();
                info.Icon = GetGameIcon(metadata.Images);
                // Records the game's product id in memory. It is saved later by WriteProductIdsMap
                // or by AddProductIdMap.
                await UpdateProductIdMap(metadata);
            }
            else
            {
                info.Name = package.DisplayName;
                // Without metadata, the package's full name is used. Because package is non-null
                // here, the block below replaces it with the family name anyway.
                info.Id = package.Id.FullName;
                info.LibraryName = Name;
            }

            if (package != null)
            {
                info.Id = package.Id.FamilyName;
                var version = package.Id.Version;
                info.Version = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                info.Installed = true;
                info.Status = GameStatusType.Installed;
                if (string.IsNullOrWhiteSpace(info.Icon) && !string.IsNullOrEmpty(package.DisplayName))
                {
                    // Falls back to the package logo embedded as a data URI. This stays null when
                    // the logo file does not exist at its path.
                    info.Icon = ImageToBase64(package.Logo.LocalPath);
                }
            }

            return info;
        }

        private async Task WriteProductIdsMap()
        {
            try
            {
                await productsSemaphore.WaitAsync();
                if (mapProductIds.Count > 0)
                {
                    await dataProtectionStorage.WriteAsync("XboxProductIds", mapProductIds);
                }
            }
            finally
            {
                productsSemaphore.Release();
            }
        }

        private async Task UpdateProductIdMap(GameMetadata metadata)
        {
            try
            {
                await productsSemaphore.WaitAsync();
                if (!mapProductIds.ContainsKey(metadata.Id))
                {
                    // Existing entries are never overwritten here, and the stored product id may
                    // be null when the metadata lists no products.
                    mapProductIds.Add(metadata.Id, metadata.Detail?.Products?.FirstOrDefault()?.Id);
                }            
            }
            finally
            {
                productsSemaphore.Release();
            }
        }

        private async Task AddProductIdMap(string id, string productId)
        {
            try
            {
                await productsSemaphore.WaitAsync();
                // Empty ids are ignored. A valid pair overwrites any earlier entry, including a
                // null one, and the whole map is saved at once.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(productId))
                {
                    mapProductIds[id] = productId;
                    await dataProtectionStorage.WriteAsync("XboxProductIds", mapProductIds);
                }
            }
            finally
            {
                productsSemaphore.Release();
            }
        }

        /// <summary>
        /// Picks an icon URL in order of preference: the first "Poster", then the first "BoxArt",
        /// then the last "Logo". Returns an empty string if none is present.
        /// </summary>
        private string GetGameIcon(List<GameImages> images)
        {
            if (images == null || images.Count <= 0)
            {
                return string.Empty;
            }

            var imageData = images.FirstOrDefault(p => p.Type == "Poster");
            if (imageData != null)
            {
                return imageData.Url;
            }

            imageData = images.FirstOrDefault(p => p.Type == "BoxArt");
            if (imageData != null)
            {
                return imageData.Url;
            }

            imageData = images.LastOrDefault(p => p.Type == "Logo");
            if (imageData != null)
            {
                return imageData.Url;
            }
            
            return string.Empty;
        }

        private IEnumerable<Package> GetLocalUWPPackages()
        {
            try
            {
                // Passing an empty user security id asks PackageManager for the current user's
                // packages. The filters keep only Store-signed app packages that have an install
                // location.
                return new PackageManager().FindPackagesForUser(string.Empty)
                    .Where(x => !x.IsFramework && !x.IsResourcePackage && x.SignatureKind == PackageSignatureKind.Store)
                    .Where(x => x.InstalledLocation != null).ToList();
            }
            catch (Exception ex)
            {
                Logger.Exception("XboxLibrary::GetLocalUWPPackages when get all uwp apps:", ex);
                // On failure, callers see no installed packages. This also makes
                // IsXboxAppInstalled false.
                return Enumerable.Empty<Package>();
            }
        }

        private static string ImageToBase64(string imagePath)
        {
            // A logo kept only in scale-qualified files is not at the manifest's path.
            if (!System.IO.File.Exists(imagePath))
            {
                return null;
            }

            // The file bytes are always labelled as PNG in the data URI, whatever their actual
            // format.
            return "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(imagePath));
        }

        /// <summary>
        /// Resolves the store product id for a game id. It checks the in-memory map first, loading
        /// the stored map when the memory map is empty, and falls back to a web detail lookup.
        /// Throws InvalidGameProduct when no product can be found.
        /// </summary>
        private async Task<string> GetProductId(string id)
        {
            string productId = string.Empty;
            try
            {
                await productsSemaphore.WaitAsync();
                // The stored map is loaded only while the in-memory map is empty, so it is read
                // lazily at most until the map holds entries.
                if (mapProductIds.Count == 0)
                {
                    var ids = await dataProtectionStorage.ReadAsync<Dictionary<string, string>>("XboxProductIds");
                    if (ids != null && ids.Count() > 0)
                    {
                        mapProductIds = ids;
                    }
                }

                if (mapProductIds.ContainsKey(id))
                {
                    productId = mapProductIds[id];
                }
            }
            finally
            {
                productsSemaphore.Release();
            }

            if (string.IsNullOrEmpty(productId))
            {
                // cannot find the productId in cache
                var metadata = (await xboxAccount.GetWebAppDetails(new List<string>() { id })).FirstOrDefault();
                productId = metadata?.Detail?.Products?.FirstOrDefault()?.Id;

                if (string.IsNullOrEmpty(productId))
                {
                    throw new GameLibraryException(GameLibraryExceptionType.InvalidGameProduct);
                }

                // Caches and persists a product id found on the web so later installs skip the
                // lookup.
                await AddProductIdMap(id, productId);
            }

            return productId;
        }

        protected override async Task ExecuteInstallAsync(string id)
        {
            // The install opens the gaming app through its URI scheme, so the check for its
            // package comes first.
            if (!IsXboxAppInstalled)
            {
                throw new GameLibraryException(GameLibraryExceptionType.NotInstalledXboxApp);
            }

            string productId = await GetProductId(id);
            var uri = new Uri("msgamingapp://game/?ProductId=" + productId);
            // The launch is handed to GameInstalling subscribers as a callback, and they decide
            // when to run it. With no subscriber, nothing is launched.
            GameInstalling?.Invoke(async () =>
            {
                try
                {
                    await Launcher.LaunchUriAsync(uri);
                }
                catch(Exception ex)
                {
                    Logger.Exception("Throw an exception when install game:" + id, ex);
                }                
            });
        }

        protected override async Task<IEnumerable<GameInfo>> GetInstalledGames()
        {
            var packages = GetLocalUWPPackages();

            // Get All installed apps
            var appInfos = await GetInstalledApps(packages, false);

            try
            {
                await gamesSemaphore.WaitAsync();
                var infos = await Task.WhenAll(appInfos.Select(async (appInfo) =>
                {
                    var cachedGame = Games?.FirstOrDefault(game => game.Id.ToUpperInvariant() == appInfo.Id.ToUpperInvariant());
                    // A cached game is reused when its id matches case-insensitively. Otherwise a
                    // new GameInfo is built from the metadata and its exact-match package.
                    return cachedGame ?? await GetGameInfo(appInfo, packages.FirstOrDefault(p => p.Id.FamilyName == appInfo.Id));
                }));

                return infos.Where(gameinfo => gameinfo != null).ToList();
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Checks for an installed package with the gaming app's family name. Every access
        /// re-enumerates all user packages.
        /// </summary>
        private bool IsXboxAppInstalled => this.GetLocalUWPPackages().FirstOrDefault(p => p.Id.FamilyName == "Microsoft.GamingApp_8wekyb3d8bbwe") != null;
    }
}
