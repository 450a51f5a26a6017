/*
 * Keeps the user's list of custom local games and launches them. Candidate programs come from
 * Start menu shortcuts (common, then per-user) that resolve to .exe files, plus store-signed UWP
 * packages for the current user. GetAllApps merges, filters and de-duplicates these by name into
 * gameList. Picked candidates or hand-chosen .exe paths go into customGameListCache, which each
 * change writes back through IDataProtectionStorage under one key, and which several methods
 * reload from storage when it is empty. gamesSemaphore serializes access to that cache. ScanAsync
 * removes entries whose exe or package is gone and raises GamesChanged with them.
 */
using IWshRuntimeLibrary;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;
using NordaDex.Core.Metrics;
using Evritra.CertificateValidation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace NordaDex.CustomGamePlugin
{
    public class CustomGameLibrary : ICustomGame
    {
        /// <summary>
        /// Holds the whole customGameListCache under CUSTOMGAMES_DATA_KEY; every write replaces the
        /// stored list with the current one.
        /// </summary>
        private readonly IDataProtectionStorage dataProtectionStorage;

        private const string CUSTOMGAMES_DATA_KEY = "CustomGames";
        private const string LOCAL_PLATFORM = "local";

        /// <summary>
        /// The last candidate scan. Win32 entries get a new Guid on every scan, so ids taken from
        /// it stay valid only until the next GetInstalledAppsAsync or GetAllApps call.
        /// </summary>
        private List<CustomGameInfo> gameList;
        /// <summary>
        /// The games the user has added, and the list that is saved; null or empty is treated as
        /// not loaded yet.
        /// </summary>
        private List<CustomGameInfo> customGameListCache;
        /// <summary>
        /// Initial and maximum count of one, so it works as an async lock around reads and writes
        /// of customGameListCache.
        /// </summary>
        private SemaphoreSlim gamesSemaphore = new SemaphoreSlim(1, 1);

        public event Action<Action> GameLaunching;
        public event Action<IEnumerable<GameInfo>> GamesChanged;

        public CustomGameLibrary(IDataProtectionStorage dataProtectionStorage)
        {
            this.dataProtectionStorage = dataProtectionStorage;
        }

        /// <summary>
        /// Converts by round-tripping through JSON, so only properties whose names match GameInfo
        /// carry over; Status is then set from Installed. Null or empty input gives null, not an
        /// empty list, so GamesMetadata can be null.
        /// </summary>
        private List<GameInfo> ConvertToGameInfoArray(List<CustomGameInfo> games)
        {
            if (games?.Count > 0)
            {
                var result = JsonConvert.DeserializeObject<List<GameInfo>>(JsonConvert.SerializeObject(games));
                result.ForEach(game => { game.Status = game.Installed ? GameStatusType.Installed : GameStatusType.Absent; });
                return result;
            }

            return null;
        }

        private GameInfo ConvertToGameInfo(CustomGameInfo game)
        {
            if (game != null)
            {
                var result = JsonConvert.DeserializeObject<GameInfo>(JsonConvert.SerializeObject(game));
                result.Status = game.Installed ? GameStatusType.Installed : GameStatusType.Absent;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Takes an id from the last scan, loading candidates first if none are held, and saves
        /// that candidate as owned. Duplicates are found by equal InstalledPath and Name, not by
        /// id. The saved object is the same instance held in gameList, so the flag changes show in
        /// both lists.
        /// </summary>
        public async Task<GameInfo> AddGameByIdAsync(string id)
        {
            if (gameList == null)
            {
                gameList = await GetAllApps();
            }

            var customInfo = gameList?.FirstOrDefault(p => p.Id == id);
            if (customInfo == null)
            {
                // An id missing from the scan is reported as LaunchGameFail.
                throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
            }

            try
            {
                await gamesSemaphore.WaitAsync();

                if (customGameListCache?.Count > 0)
                {
                    if (customGameListCache?.FirstOrDefault(p => p.InstalledPath == customInfo.InstalledPath && p.Name == customInfo.Name) != null)
                    {
                        throw new GameLibraryException(GameLibraryExceptionType.AddGameShortcutFail);
                    }
                }
                else
                {
                    // No games are held yet, so a new list is started for this one.
                    customGameListCache = new List<CustomGameInfo>();
                }
                
                // IsInInstalledList marks entries that came from the scan; LaunchGameAsync uses it
                // to decide whether play metrics are reported.
                customInfo.IsInInstalledList = true;
                customInfo.Owned = true;
                customGameListCache.Add(customInfo);
                await dataProtectionStorage.WriteAsync(CUSTOMGAMES_DATA_KEY, customGameListCache);
            }
            finally
            {
                gamesSemaphore.Release();
            }

            return ConvertToGameInfo(customInfo);
        }

        /// <summary>
        /// Accepts any .exe the user picks. The extension test ignores case, so "GAME.EXE" passes
        /// while "game.lnk" throws InvalidFileType before the lock is taken. A path already in the
        /// cache is rejected whatever its name.
        /// </summary>
        public async Task<GameInfo> AddGameByPathAsync(string path)
        {
            if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new GameLibraryException(GameLibraryExceptionType.InvalidFileType);
            }

            try
            {
                await gamesSemaphore.WaitAsync();
                
                if (customGameListCache?.Count > 0)
                {
                    if (customGameListCache?.FirstOrDefault(p => p.InstalledPath == path) != null)
                    {
                        throw new GameLibraryException(GameLibraryExceptionType.AddGameShortcutFail);
                    }
                }
                else
                {
                    customGameListCache = new List<CustomGameInfo>();
                }

                // Name comes from the file name and Icon from the exe's associated icon;
                // IsInInstalledList stays false, so launching this entry reports no play metrics.
                var newGame = CreateGameInfoFromPath(path);
                newGame.IsInInstalledList = false;
                newGame.Owned = true;
                customGameListCache.Add(newGame);
                await dataProtectionStorage.WriteAsync(CUSTOMGAMES_DATA_KEY, customGameListCache);
                return ConvertToGameInfo(newGame);
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the saved list, reading storage only when the cache is empty. A stored value
        /// that fails to deserialize gives an incomplete result with ErrorType Deserialize instead
        /// of an exception.
        /// </summary>
        public async Task<GameList> GetCustomGamesAsync()
        {
            try
            {
                await gamesSemaphore.WaitAsync();
                if (!(customGameListCache?.Count() > 0))
                {
                    customGameListCache = await dataProtectionStorage.ReadAsync<List<CustomGameInfo>>(CUSTOMGAMES_DATA_KEY);
                }
                return new GameList()
                {
                    IsCompleted = true,
                    GamesMetadata = ConvertToGameInfoArray(customGameListCache)
                };
            }
            catch (JsonSerializationException)
            {
                return new GameList()
                {
                    IsCompleted = false,
                    ErrorType = GameLibraryExceptionType.Deserialize
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
            
        }

        /// <summary>
        /// Rescans candidates, then copies Owned and Id from saved entries with the same
        /// InstalledPath and Name, so a game the user already added shows its saved id. An empty
        /// scan returns IsCompleted false with ErrorType InvaildInternet.
        /// </summary>
        public async Task<GameList> GetInstalledAppsAsync()
        {
            gameList = await GetAllApps();
            if (gameList.Count() <= 0)
            {
                return new GameList()
                {
                    IsCompleted = false,
                    ErrorType = GameLibraryExceptionType.InvaildInternet
                };

            }
            try
            {
                await gamesSemaphore.WaitAsync();
                if (customGameListCache?.Count() > 0)
                {
                    // Example: a scanned "Foo" at C:\Games\foo.exe that has a fresh Guid takes the
                    // saved entry's id and Owned flag when a saved entry has that path and name;
                    // other candidates keep their scan values.
                    gameList = gameList.Select(gameInfo =>
                    {
                        var info = customGameListCache?.FirstOrDefault(p => p.InstalledPath == gameInfo.InstalledPath && p.Name == gameInfo.Name);
                        if (info != null)
                        {
                            gameInfo.Owned = info.Owned;
                            gameInfo.Id = info.Id;
                        }
                        return gameInfo;
                    }).ToList();
                }
                return new GameList()
                {
                    IsCompleted = true,
                    GamesMetadata = ConvertToGameInfoArray(gameList)
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// Finds the id in the saved list, then prepares a start for its AppType. The process is
        /// not started here: the start action goes to GameLaunching subscribers, who choose when to
        /// run it, and errors inside that action are only logged.
        /// </summary>
        public async Task<GameInfo> LaunchGameAsync(string id)
        {

            CustomGameInfo gameInfo = null;
            try
            {
                await gamesSemaphore.WaitAsync();
                if (!(customGameListCache?.Count() > 0))
                {
                    customGameListCache = await dataProtectionStorage.ReadAsync<List<CustomGameInfo>>(CUSTOMGAMES_DATA_KEY);
                }
                gameInfo = customGameListCache?.FirstOrDefault(p => p.Id == id);
                if (gameInfo == null)
                {
                    throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
                }
            }
            finally
            {
                gamesSemaphore.Release();
            }
            
            if (gameInfo == null)
            {
                throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
            }

            try
            {
                switch (gameInfo.AppType)
                {
                    case AppType.Win32:
                        if (!File.Exists(gameInfo.InstalledPath))
                        {
                            throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
                        }
                        // Only a Trusted or NOT_SIGNED_REGISTERED result leads to a start; any
                        // other trust status throws StartWin32ProcessNotFoundFile.
                        switch (FileValidator.GetTrustStatus(gameInfo.InstalledPath))
                        {
                            case TrustStatus.Trusted:
                            case TrustStatus.NOT_SIGNED_REGISTERED:
                                var info = new ProcessStartInfo(gameInfo.InstalledPath);
                                // Arguments come from the shortcut the entry was scanned from;
                                // entries added by path have none.
                                if (!string.IsNullOrEmpty(gameInfo.Win32Arguments))
                                {
                                    info.Arguments = gameInfo.Win32Arguments;
                                }

                                // With no handler subscribed the delegate is dropped and no
                                // process starts.
                                GameLaunching?.Invoke(() =>
                                {
                                    try
                                    {
                                        Process.Start(info);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Exception("Launching " + gameInfo.InstalledPath + " fail", ex);
                                    }
                                });
                                break;
                            default:
                                throw new GameLibraryException(GameLibraryExceptionType.StartWin32ProcessNotFoundFile);
                        }
                        break;
                    case AppType.UWP:
                        // UWP entries store the package family name as their Id, so the installed
                        // package is found again by that name, and its first app list entry is the
                        // one launched.
                        var packages = GetLocalUWPPackages();
                        var package = packages.FirstOrDefault(p => p.Id.FamilyName == gameInfo.Id);
                        if (package == null)
                        {
                            throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
                        }
                        // The async lambda becomes an async void Action, so the handler cannot
                        // await it; any failure, including a package with no app list entry, ends
                        // in the logged catch.
                        GameLaunching?.Invoke(async () =>
                        {
                            try
                            {
                                var appListEntries = await package.GetAppListEntriesAsync();
                                var firstEntry = appListEntries.FirstOrDefault();
                                await firstEntry?.LaunchAsync();
                            }
                            catch (Exception ex)
                            {
                                Logger.Exception("Launching " + gameInfo.Name + " fail", ex);
                            }

                        });
                        break;
                }
                // Play count and last activity change once the start action is handed off, not
                // when the start succeeds; the lock is taken again to save, since it was released
                // after the lookup.
                gameInfo.PlayCount++;
                gameInfo.LastActivity = DateTime.Now;

                try
                {
                    await gamesSemaphore.WaitAsync();
                    await dataProtectionStorage.WriteAsync(CUSTOMGAMES_DATA_KEY, customGameListCache);
                }
                finally
                {
                    gamesSemaphore.Release();
                }

                // Only entries added from the scanned list report play metrics.
                if (gameInfo.IsInInstalledList)
                {
                    MetricsCollector.CollectPlayMetricsToUpe(gameInfo.Name, gameInfo.LibraryName, "");
                }

                return ConvertToGameInfo(gameInfo);
            }
            catch (Win32Exception)
            {
                throw new GameLibraryException(GameLibraryExceptionType.StartWin32ProcessNotFolfAgreeUAC);
            }
        }

        /// <summary>
        /// Removes by id from the in-memory cache and saves. The cache is not reloaded here, so
        /// when it is null or empty every id is reported as LaunchGameFail.
        /// </summary>
        public async Task RemoveGameAsync(string id)
        {
            try
            {
                await gamesSemaphore.WaitAsync();
                var item = customGameListCache?.FirstOrDefault(p => p.Id == id);
                if (item == null)
                {
                    throw new GameLibraryException(GameLibraryExceptionType.LaunchGameFail);
                }
                customGameListCache.Remove(item);
                await dataProtectionStorage.WriteAsync(CUSTOMGAMES_DATA_KEY, customGameListCache);
            }
            finally
            {
                gamesSemaphore.Release();
            }
            
        }

        /// <summary>
        /// Drops saved games whose exe is missing or whose UWP family is no longer installed, saves
        /// the shorter list and raises GamesChanged with the removed games while still holding the
        /// lock. Errors are logged, not thrown.
        /// </summary>
        public async Task ScanAsync()
        {
            try
            {
                await gamesSemaphore.WaitAsync();
                if (!(customGameListCache?.Count() > 0))
                {
                    customGameListCache = await dataProtectionStorage.ReadAsync<List<CustomGameInfo>>(CUSTOMGAMES_DATA_KEY);
                }
                // IsExisted runs twice per game, once in each Where, and for UWP entries each call
                // enumerates the installed packages again.
                var changeToUnInstallGames = customGameListCache?.Where(game => !IsExisted(game))?.ToList();
                if (changeToUnInstallGames?.Count() > 0)
                {
                    customGameListCache = customGameListCache?.Where(IsExisted)?.ToList();
                    await dataProtectionStorage.WriteAsync(CUSTOMGAMES_DATA_KEY, customGameListCache);
                    GamesChanged?.Invoke(ConvertToGameInfoArray(changeToUnInstallGames));
                }
                
            }
            catch (Exception ex)
            {
                Logger.Exception("local monitor has error", ex);
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        #region private methods

        /// <summary>
        /// Example: of two entries named "Foo", only the first is kept, and Win32 entries come
        /// before UWP ones, with the common Start menu before the per-user one; a name containing
        /// "Steam" or "Epic", case-sensitive, is dropped. The result is sorted by name.
        /// </summary>
        private async Task<List<CustomGameInfo>> GetAllApps()
        {
            var listOfWin32Apps = await GetWin32Apps();
            listOfWin32Apps.AddRange(GetUWPApps());

            //remove invaild, duplicates, steam and epic apps from list, Epic and Steam are removed because there are launched in other launcher
            return listOfWin32Apps
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .Where(p => !p.Name.Contains("Steam"))
                .Where(p => !p.Name.Contains("Epic"))
                .GroupBy(p => p.Name)
                .Select(p => p.First())
                .OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// Builds an entry from the path alone: C:\Games\foo.exe gives the name "foo", a new Guid
        /// as id and the exe's associated icon.
        /// </summary>
        private CustomGameInfo CreateGameInfoFromPath(string exePath)
        {
            return new CustomGameInfo
            {
                AppType = AppType.Win32,
                Installed = true,
                Owned = false,
                InstalledPath = exePath,
                Icon = ImageToBase64("", exePath, false),
                Id = Guid.NewGuid().ToString(),
                LibraryName = LOCAL_PLATFORM,
                Name = Path.GetFileNameWithoutExtension(exePath),
            };
        }

        /// <summary>
        /// A failure in one Start menu root is logged and does not stop the other; the common menu
        /// is read first, which decides which duplicate survives in GetAllApps.
        /// </summary>
        private async Task<List<CustomGameInfo>> GetWin32Apps()
        {
            var apps = new List<CustomGameInfo>();

            try
            {
                var startPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu), "Programs");
                apps.AddRange(await GetShortcutProgramsFromFolder(startPath));
            }
            catch (Exception ex)
            {
                Logger.Exception("CustomGameLibrary::GetWin32Apps when get all apps from common start menu.", ex);
            }

            try
            {
                var userPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), "Programs");
                apps.AddRange(await GetShortcutProgramsFromFolder(userPath));
            }
            catch (Exception ex)
            {
                Logger.Exception("CustomGameLibrary::GetWin32Apps when get current user apps.", ex);
            }

            return apps;
        }
        
        /// <summary>
        /// Runs on a thread-pool thread. Each .lnk in the folder tree is resolved through the WSH
        /// shortcut object. Shortcuts under folders such as Accessories or StartUp are skipped, as
        /// are targets under system32 or windows, uninstaller or setup targets, non-.exe targets
        /// and missing targets. Both path tests are case-insensitive substring matches.
        /// </summary>
        private async Task<List<CustomGameInfo>> GetShortcutProgramsFromFolder(string path)
        {
           return await Task.Run<List<CustomGameInfo>>(() =>
           {
               var badPaths = new string[] { @"\Accessibility\", @"\Accessories\", @"\Administrative Tools\", @"\Maintenance\", @"\StartUp\", @"\Windows ", @"\Microsoft " };
               var innerPaths = new string[] { @"\system32\", @"\windows\" };
               var shell = new WshShell();
               var results = new List<CustomGameInfo>();
               var shortcuts = new SafeFileEnumerator(path, "*.lnk", SearchOption.AllDirectories);
               foreach (FileSystemInfo shortcut in shortcuts)
               {
                   // Skip directories, just in case :) Also to save a redundant check on system paths.
                   if (shortcut.Attributes.HasFlag(FileAttributes.Directory)
                       || badPaths.FirstOrDefault(a => shortcut.FullName.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) != null)
                   {
                       continue;
                   }

                   // Now get the file TargetPath to see if it exists and is not under the path we want to ignore
                   var link = (IWshShortcut)shell.CreateShortcut(shortcut.FullName);

                   // A missing target may be rewritten to the working directory or have " (x86)"
                   // removed; the File.Exists test then checks the rewritten path.
                   var target = GetFullExePath(link.TargetPath, link.WorkingDirectory);
                   if (!File.Exists(target) || innerPaths.FirstOrDefault(p => target.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) != null || IsPathUninstaller(target))
                   {
                       continue;
                   }
                   var name = Path.GetFileNameWithoutExtension(shortcut.Name);
                   // This test covers only this folder's results; duplicates across the common and
                   // per-user menus are removed later in GetAllApps.
                   if (results.FirstOrDefault(p => p.Name == name) != null)
                   {
                       // always skip the duplicated shortcut file
                       continue;
                   }
                   if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase))
                   {
                       continue;
                   }

                   results.Add(new CustomGameInfo
                   {
                       AppType = AppType.Win32,
                       Installed = true,
                       Owned = false,
                       Id = Guid.NewGuid().ToString(),
                       Name = name,
                       InstalledPath = target,
                       LibraryName = LOCAL_PLATFORM,
                       Win32Arguments = link.Arguments,
                       Icon = ImageToBase64(link.IconLocation, target, true)
                   });
               }
               return results;
           });
        }

        /// <summary>
        /// Matches anywhere in the full path, ignoring case: "uninst" catches uninstall.exe and
        /// "unins\d+" catches unins000.exe. Because "setup" also matches folder names, any exe
        /// under a folder whose name contains "setup" is excluded.
        /// </summary>
        private bool IsPathUninstaller(string path)
        {
            var keys = new[] { "uninst", "setup", "unins\\d+" };
            return keys.Any(a => Regex.IsMatch(path, a, RegexOptions.IgnoreCase));
        }
        
        /// <summary>
        /// With hasIcon, iconPath is a shortcut IconLocation such as "C:\x\app.exe,0": the text
        /// before the final comma and digits names the icon file, or the exe when that text is
        /// empty, as in ",0". The match is greedy, so "a,1,2" gives the file "a,1". The icon index
        /// is not used. Without hasIcon the exe's own icon is taken. Any missing file or failed
        /// extraction gives null.
        /// </summary>
        private string ImageToBase64(string iconPath, string exePath, bool hasIcon)
        {
            if (hasIcon)
            {
                if (string.IsNullOrEmpty(iconPath))
                {
                    return null;
                }
                var imagePath = string.Empty;
                var match = Regex.Match(iconPath, "(.*),(\\d+)");
                if (match.Success)
                {
                    imagePath = match.Groups[1].Value;
                    // If it's still empty, use the target exe
                    if (string.IsNullOrEmpty(imagePath))
                    {
                        imagePath = exePath;
                    }
                }
                else
                {
                    imagePath = iconPath;
                }
                if (!File.Exists(imagePath))
                {
                    return null;
                }
                Icon icon = GetIconFromExeFile(imagePath);
                if (icon == null)
                {
                    return null;
                }
                return ImageToBase64(icon);
            }
            else
            {
                var icon = GetIconFromExeFile(exePath);
                if (icon == null)
                {
                    return null;
                }
                return ImageToBase64(icon);
            }
        }

        /// <summary>
        /// Takes ownership of the icon: it and its bitmap are disposed here, so callers must not
        /// use the icon afterwards.
        /// </summary>
        private static string ImageToBase64(Icon imageIcon)
        {
            var converter = new ImageConverter();
            using (imageIcon)
            using (var bitmap = imageIcon.ToBitmap())
            {
                var imgBytes = (byte[])converter.ConvertTo(bitmap, typeof(byte[]));
                return "data:image/png;base64, " + Convert.ToBase64String(imgBytes);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when extraction fails, for example for an unreadable
        /// file; callers treat null as no icon.
        /// </summary>
        private static Icon GetIconFromExeFile(string filePath)
        {
            Icon icon = null;
            try
            {
                icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
            }
            catch
            {
            }
            return icon;
        }

        /// <summary>
        /// Examples: a missing "D:\Old\game.exe" with an existing working directory "E:\Game"
        /// becomes "E:\Game\game.exe"; a missing "C:\Program Files (x86)\A\a.exe" with no such
        /// directory becomes "C:\Program Files\A\a.exe"; an existing target is returned unchanged.
        /// </summary>
        private string GetFullExePath(string targetPath, string workingDir)
        {
            if (!File.Exists(targetPath) && Directory.Exists(workingDir))
            {
                return Path.Combine(workingDir, Path.GetFileName(targetPath));
            }
            if (!File.Exists(targetPath))
            {
                // Kind of hack for 64 bit systems - will be targetting an exe in (x86) by default and will be null if running as x64 exe
                if (targetPath.Contains(" (x86)"))
                {
                    return targetPath.Replace(" (x86)", "");
                }
            }
            return targetPath;
        }

        /// <summary>
        /// Keeps store-signed packages that are neither framework nor resource packages and have an
        /// install location. ToList lets callers enumerate the result more than once. On any error
        /// it logs and returns an empty sequence.
        /// </summary>
        private IEnumerable<Package> GetLocalUWPPackages()
        {
            try
            {
                PackageManager pkgManager = new PackageManager();
                return pkgManager.FindPackagesForUser(string.Empty)
                    .Where(x => x.IsFramework == false && x.IsResourcePackage == false && x.SignatureKind == PackageSignatureKind.Store)
                    .Where(x => x.InstalledLocation != null)
                    .ToList();

            }
            catch (Exception ex)
            {
                Logger.Exception("CustomGameLibrary::GetLocalUWPPackages when get all uwp apps:", ex);
                return Enumerable.Empty<Package>();
            } 
        }

        /// <summary>
        /// Each package with a display name becomes one entry whose Id is its family name; the logo
        /// is read from the file as is, so Icon is null when that path does not exist.
        /// </summary>
        private List<CustomGameInfo> GetUWPApps()
        {
            var retApps = new List<CustomGameInfo>();
            var packages = GetLocalUWPPackages();
            
            foreach (var package in packages)
            {
                if (!string.IsNullOrEmpty(package.DisplayName))
                {
                    retApps.Add(new CustomGameInfo
                    {
                        AppType = AppType.UWP,
                        Installed = true,
                        Owned = false,
                        InstalledPath = package.InstalledLocation.Path,
                        Icon = ImageToBase64(package.Logo.LocalPath),
                        Id = package.Id.FamilyName,
                        LibraryName = LOCAL_PLATFORM,
                        Name = package.DisplayName
                    });
                }
            }
            return retApps;
        }

        private static string ImageToBase64(string imagePath)
        {
            // A logo kept only in scale-qualified files is not at the manifest's path.
            if (!File.Exists(imagePath))
            {
                return null;
            }

            return "data:image/png;base64, " + Convert.ToBase64String(File.ReadAllBytes(imagePath));
        }

        /// <summary>
        /// UWP games are checked by family name among the installed packages; Win32 and path-added
        /// games only by whether the exe file still exists.
        /// </summary>
        private bool IsExisted(CustomGameInfo game)
        {
            if (game.AppType == AppType.UWP)
            {
                var packages = GetLocalUWPPackages();
                return packages.Any(p => p.Id.FamilyName == game.Id);
            }
            return File.Exists(game.InstalledPath);
        }

        #endregion
    }
}
