/*
 * Connects the launcher to Battle.net: it builds the game list, reports which games are installed,
 * and starts installs and launches through the Battle.net executable. GetLatestGamesAsync combines
 * the region's game catalog, the previously held Games and the installed ids found in the Windows
 * uninstall registry, then writes the result to protected storage. Games is shared with the base
 * class and is read or replaced only while gamesSemaphore is held. Installing and launching both
 * find Battle.net.exe through the registry and check its signature before anything is started.
 */
namespace NordaDex.BattleNetPlugin
{
    using Core;
    using Core.GameLibrary;
    using Core.Ioc;
    using Core.Logging;
    using Core.Registry;
    using Core.Storage;
    using Evritra.CertificateValidation;
    using Microsoft.Win32;
    using Model;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using View;
    using Form = System.Windows.Forms.Form;

    public class BattleNetLibrary : BaseLibrary
    {
        private const string BATTLENET_DATA_PROTECTION_KEY = "BattleNetCachedData";
        private const string BATTLENET_REGISTRY_PATH = @"SOFTWARE\\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net";
        private const string BATTLENET_REGISTRY_KEYNAME = "InstallLocation";
        private readonly IBattleNetAccount battleNetAccount;
        private readonly IRegistry registry32;
        private readonly IRegistry registry64;

        public override string Name => "battle";

        /// <summary>
        /// The two registry readers are used only by GetBattleNetInstalledPath. Installed game ids
        /// are scanned with RegistryKey directly instead.
        /// </summary>
        public BattleNetLibrary([PreferredParameter("x86")] IRegistry registry32, [PreferredParameter("x64")] IRegistry registry64, IBattleNetAccount battleNetAccount, IDataProtectionStorage dataProtectionStorage) : base(dataProtectionStorage) { this.registry32 = registry32; this.registry64 = registry64; this.battleNetAccount = battleNetAccount; }
        public override event Action<Action> GameInstalling;
        protected override async Task OnDisconnectAsync() => await battleNetAccount.LogOutAsync();
        /// <summary>
        /// When the account is logged out, only installed games are kept, and the list is returned
        /// with a CredentialsExpired error. The list is not thrown away.
        /// </summary>
        public override async Task<GameList> GetLatestGamesAsync()
        {
            await LoadCacheAsync();
            var region = await battleNetAccount.GetRegion();
            var installedGameIds = GetInstalledGameIds();
            var allGames = BattleNetGames.GetGamesFromRegion(region);
            GameLibraryExceptionType? errType = null;
            try
            {
                await gamesSemaphore.WaitAsync();
                // Games still holds the previous list here, so play counts and last activity carry
                // over into the new catalog entries.
                allGames = CombineGames(allGames, Games, installedGameIds);
                if (!await battleNetAccount.IsLoggedinAsync())
                {
                    // Logged out: for example, a catalog of 5 games with 2 found installed returns
                    // and caches only those 2.
                    Games = allGames.Where(p => p.Status == GameStatusType.Installed).ToList();
                    errType = GameLibraryExceptionType.CredentialsExpired;
                }
                else
                {
                    Games = allGames.ToList();
                }
                // The filtered or full list is stored under the same key as StorageKey.
                await dataProtectionStorage.WriteAsync(BATTLENET_DATA_PROTECTION_KEY, Games);
                return new GameList
                {
                    ErrorType = errType,
                    IsCompleted = true,
                    GamesMetadata = Games
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }
        public override async Task<bool> IsConnectedAsync() => await battleNetAccount.IsLoggedinAsync();
        public override Task<bool> IsEnabledAsync()
        {
            var battleNetInstalledPath = GetBattleNetInstalledPath();
            // The plugin counts as enabled only when the registry gives a location and
            // Battle.net.exe exists in it.
            var installed = !string.IsNullOrEmpty(battleNetInstalledPath) && File.Exists(battleNetInstalledPath);
            return Task.FromResult(installed);
        }
        public override async Task ShowGameInstallingStatusAsync(string id) => await ExecuteInstallAsync(id);
        protected override string StorageKey => BATTLENET_DATA_PROTECTION_KEY;
        /// <summary>
        /// The login form uses the region passed in extra, or "US" when none is given.
        /// </summary>
        protected override Form CreateLoginForm(Dictionary<string, object> extra) => extra.ContainsKey("region") ? new LoginForm((dynamic)extra["region"]) : new LoginForm("US");
        protected override async Task ExecuteInstallAsync(string id)
        {
            var installPath = GetBattleNetInstalledPath();
            await CheckBattleNetInstalledPath(installPath);
            // A null or empty id passes this check. Any other id must be made of only letters,
            // digits, underscores or hyphens, for example "wow-1", because it is put straight into
            // the command line. An id such as "a b" throws GameNotFound.
            if (!string.IsNullOrEmpty(id) && !Regex.IsMatch(id, @"^[\w\-]+$"))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotFound);
            }
            // Starting the install is handed to GameInstalling subscribers, which decide when to
            // run it. If Process.Start fails inside the action, the error is logged and not
            // thrown.
            GameInstalling?.Invoke(() =>
            {
                try
                {
                    Process.Start(installPath, "--install --game=" + id);
                }
                catch (Exception e)
                {
                    Logger.Exception("install " + id + " fail", e);
                }
            });
        }
        protected override async Task<IEnumerable<GameInfo>> GetInstalledGames()
        {
            var ids = GetInstalledGameIds();
            try
            {
                await gamesSemaphore.WaitAsync();
                // The result is null when Games has not been set. Otherwise it holds only the
                // games whose ids appear among the installed registry entries.
                return Games?.Where(gameInfo => ids.Contains(gameInfo.Id));
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }
        protected override async Task AddMoreDetailAsync(LibraryInfo info) => info.Region = await battleNetAccount.GetRegion();
        /// <summary>
        /// Changes each catalog item in place and then returns a list of them. Registry evidence
        /// always wins. For example, an old status of Installing is kept over the catalog status,
        /// but it becomes Installed if the id is found in the registry.
        /// </summary>
        private IEnumerable<GameInfo> CombineGames(IEnumerable<GameInfo> allGames, IEnumerable<GameInfo> oldGames, IEnumerable<string> installedGameIds)
        {
            return allGames.Select(p =>
            {
                var oldGame = oldGames?.FirstOrDefault(q => q.Id == p.Id);
                if (oldGame != null)
                {
                    p.Status = oldGame.Status == GameStatusType.Installing ? oldGame.Status : p.Status;
                    p.PlayCount = oldGame.PlayCount;
                    p.LastActivity = oldGame.LastActivity;
                }
                if (installedGameIds.Contains(p.Id))
                {
                    p.Status = GameStatusType.Installed;
                }
                return p;
            }).ToList();
        }
        /// <summary>
        /// The 64-bit view is scanned only on a 64-bit OS, and the 32-bit view is always scanned.
        /// Each view covers LocalMachine and CurrentUser, so the same id can appear more than once.
        /// </summary>
        private static List<string> GetInstalledGameIds()
        {
            List<string> ids = new List<string>();
            if (Environment.Is64BitOperatingSystem)
            {
                ids.AddRange(GetInstalledGameIdsFromReg(RegistryView.Registry64));
            }
            ids.AddRange(GetInstalledGameIdsFromReg(RegistryView.Registry32));
            return ids;
        }
        private static IEnumerable<string> GetInstalledGameIdsFromReg(RegistryView view)
        {
            List<string> result = new List<string>();
            result.AddRange(GetBattlenetGameIdsFromReg(view, RegistryHive.LocalMachine));
            result.AddRange(GetBattlenetGameIdsFromReg(view, RegistryHive.CurrentUser));
            return result;
        }
        private static IEnumerable<string> GetBattlenetGameIdsFromReg(RegistryView view, RegistryHive hive)
        {
            string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            using (var registryKey = RegistryKey.OpenBaseKey(hive, view))
            {
                var regkey = registryKey.OpenSubKey(regPath);
                if (regkey == null)
                {
                    return Enumerable.Empty<string>();
                }

                List<string> result = new List<string>();
                var subKeys = regkey.GetSubKeyNames();
                // Only the subkey names are needed from this key. Each entry is then opened again
                // by its full path from the base key.
                regkey.Dispose();
                foreach (var subKey in subKeys)
                {
                    using (var key = registryKey.OpenSubKey(regPath + subKey))
                    {
                        if (key == null) continue;
                        string installLocation = (key.GetValue(BATTLENET_REGISTRY_KEYNAME))?.ToString();
                        string uninstallString = (key.GetValue("UninstallString"))?.ToString();
                        if (string.IsNullOrEmpty(uninstallString)) continue;
                        // Directory.Exists returns false for a null path, so entries with no
                        // InstallLocation are skipped as well.
                        if (!Directory.Exists(installLocation)) continue;
                        // Takes the shortest text after "--uid=" up to the next whitespace. For
                        // example, "...Battle.net.exe --uid=abc_1 --lang=en" gives "abc_1". A uid
                        // at the very end of the string, with no whitespace after it, is not
                        // matched.
                        var m = Regex.Match(uninstallString, @"Battle\.net.*--uid=(.*?)\s");
                        if (!m.Success) continue;
                        result.Add(m.Groups[1].Value);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// The signature check runs on a worker thread. Only the IsValid and TrustedRoot statuses
        /// are accepted.
        /// </summary>
        private Task<bool> IsValidExe(string fullName) => Task.Run(() =>
        {
            var trustStatus = FileValidator.GetTrustStatus(fullName);
            return trustStatus == TrustStatus.IsValid || trustStatus == TrustStatus.TrustedRoot;
        });
        private string GetBattleNetInstalledPath()
        {
            string battleNetInstalledPath;
            // The registry64 reader is tried only when the registry32 reader finds nothing,
            // because || short-circuits. The returned path is the folder with "\Battle.net.exe"
            // added, or an empty string when neither reader has the value.
            bool hasValue = registry32.Read(RegistryHive.LocalMachine, BATTLENET_REGISTRY_PATH, BATTLENET_REGISTRY_KEYNAME, out battleNetInstalledPath)
                        || registry64.Read(RegistryHive.LocalMachine, BATTLENET_REGISTRY_PATH, BATTLENET_REGISTRY_KEYNAME, out battleNetInstalledPath);
            if (!hasValue) return string.Empty;
            return battleNetInstalledPath + @"\Battle.net.exe";
        }
        /// <summary>
        /// Both install and launch call this before starting the executable. A missing file gives
        /// GameNotInstalled, and a failed signature check gives FailToStart.
        /// </summary>
        private async Task CheckBattleNetInstalledPath(string fullName)
        {
            if (string.IsNullOrEmpty(fullName) || !File.Exists(fullName))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotInstalled);
            }
            if (!await IsValidExe(fullName))
            {
                throw new GameLibraryException(GameLibraryExceptionType.FailToStart);
            }
        }
        protected override async Task OnGameLaunchingAsync(string id)
        {
            // An id with no known product id throws GameNotFound before the registry or the file
            // system is touched.
            var productId = BattleNetGames.GetGameProductIdFromId(id);
            if (string.IsNullOrEmpty(productId))
            {
                throw new GameLibraryException(GameLibraryExceptionType.GameNotFound);
            }
            var installPath = GetBattleNetInstalledPath();
            await CheckBattleNetInstalledPath(installPath);
            // ExecuteLaunchingAction receives the action. A failure in Process.Start is only
            // logged, so the caller sees no exception.
            ExecuteLaunchingAction(() =>
            {
                try
                {
                    Process.Start(installPath, "--exec=\"launch " + productId + "\"");
                }
                catch (Exception e)
                {
                    Logger.Exception("Launching steam: " + id + " fail", e);
                }
            });
        }
    }
}
