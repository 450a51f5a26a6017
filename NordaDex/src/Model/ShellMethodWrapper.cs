/*
 * Serves a host through named calls: every public method ends in the suffix InjectMethodEnd
 * returns, takes a parameter dictionary and answers with Task<object>, passing values to the
 * system info provider, game libraries manager, upgrade service or rank provider. Parameters are
 * read as dynamic, so a missing key throws KeyNotFoundException and a wrong type fails at run
 * time. Provider and manager events are forwarded through this class's own events: network and
 * game-list changes as Notify, connecting actions through UIExecute, launching and installing
 * actions through OpenInForeground.
 */
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Metrics;
using NordaDex.UpgradeLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordaDex.Model
{
    public class ShellMethodWrapper : IShellMethodWrapper
    {
        private readonly ISystemInfoProvider systemInfoProvider;
        private readonly IGameLibrariesManager gameLibrariesManager;
        private readonly IUpgrade upgrade;
        private readonly IGameRankProvider gameRankProvider;

        public ShellMethodWrapper(
            ISystemInfoProvider systemInfoProvider,
            IGameLibrariesManager gameLibrariesManager,
            IUpgrade upgrade,
            IGameRankProvider gameRankProvider)
        {
            this.systemInfoProvider = systemInfoProvider;
            this.gameLibrariesManager = gameLibrariesManager;
            this.upgrade = upgrade;
            this.gameRankProvider = gameRankProvider;

            // Subscribed once here and not removed anywhere in this class, so the handlers stay
            // attached as long as the providers hold them.
            this.systemInfoProvider.NetworkChanged += OnNetworkChanged;
            this.gameLibrariesManager.LibraryConnecting += OnLibraryConnecting;
            this.gameLibrariesManager.GameLaunching += OnGameLaunching;
            this.gameLibrariesManager.GameInstalling += OnGameInstalling;
            this.gameLibrariesManager.GamesChanged += OnGamesChanged;
        }

        /// <summary>
        /// Every public API method below ends with this suffix.
        /// </summary>
        public string InjectMethodEnd { get { return "FromShellAsync"; } }

        public event Action<string, object> Notify;
        public event Action<Action> UIExecute;
        public event Action<Action> OpenInForeground;

        #region Api

        public Task<object> GetMachineInfoFromShellAsync(Dictionary<string, object> param)
        {
            return Task.FromResult((object)systemInfoProvider.MachineInfo);
        }

        public Task<object> GetAppInfoFromShellAsync(Dictionary<string, object> param)
        {
            return Task.FromResult((object)systemInfoProvider.AppInfo);
        }

        public Task<object> IsNetworkConnectedFromShellAsync(Dictionary<string, object> param)
        {
            return Task.FromResult((object)systemInfoProvider.IsNetworkConnected);
        }

        public Task<object> SetRunOnceFromShellAsync(Dictionary<string, object> param)
        {
            systemInfoProvider.SetRunOnce();

            return Task.FromResult((object)true);
        }

        public Task<object> SetMetricsEnableFromShellAsync(Dictionary<string, object> param)
        {
            // The metricsEnable value must be a bool at run time, or the dynamic conversion
            // throws.
            if ((dynamic)param["metricsEnable"])
            {
                MetricsCollector.Enable();
            }
            else
            {
                MetricsCollector.Disable();
            }

            return Task.FromResult((object)true);
        }


        #endregion

        #region GameLibrary

        public async Task<object> GetLibraryInfosFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager.GetLibraryInfosAsync();
        }

        public async Task<object> ConnectFromShellAsync(Dictionary<string, object> param)
        {
            // The whole parameter dictionary, name included, is also passed to the manager.
            return await this.gameLibrariesManager
                    .LibraryConnectAsync((dynamic)param["name"], param);
        }

        public async Task<object> DisconnectFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .LibraryDisconnectAsync((dynamic)param["name"]);
        }

        public async Task<object> GetGameListFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .GetLibraryDataAsync((dynamic)param["name"], false);
        }

        public async Task<object> RefreshGameListFromShellAsync(Dictionary<string, object> param)
        {
            // Differs from GetGameListFromShellAsync only by passing true as the second argument.
            return await this.gameLibrariesManager
                    .GetLibraryDataAsync((dynamic)param["name"], true);
        }

        public async Task<object> LaunchFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .LibraryLaunchGameAsync((dynamic)param["name"], (dynamic)param["appId"]);
        }

        public async Task<object> InstallFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .LibraryInstallGameAsync((dynamic)param["name"], (dynamic)param["appId"]);
        }

        public async Task<object> InstallingFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .LibraryShowGameInstallingStatusAsync((dynamic)param["name"], (dynamic)param["appId"]);
        }
        #endregion

        #region 埋点
        public Task<object> CollectMetricsFromShellAsync(Dictionary<string, object> param)
        {
            MetricsCollector.CollectUIMetrics((dynamic)param["type"], param);

            // Answers null after recording the metric of the given type with all parameters.
            return Task.FromResult((object)null);
        }

        #endregion
        #region Local Game
        public async Task<object> GetLocalGameListFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager.GetInstalledAppsAsync();
        }

        public async Task<object> AddLocalGameFromShellAsync(Dictionary<string, object> param)
        {
            // appId is tried before appPath, so a request with both adds by id, and one with
            // neither gets a BadRequest response rather than an exception.
            if (param.ContainsKey("appId"))
            {
                return await this.gameLibrariesManager
                        .AddLocalGameByIdAsync((dynamic)param["appId"]);
            }

            if (param.ContainsKey("appPath"))
            {
                return await this.gameLibrariesManager
                        .AddLocalGameByPathAsync((dynamic)param["appPath"]);
            }

            return GameLibraryExceptionType.BadRequest.ToGameLibraryResponse<GameInfo>();
        }

        public async Task<object> RemoveGameFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameLibrariesManager
                    .RemoveGameAsync((dynamic)param["name"], (dynamic)param["appId"]);
        }
        #endregion

        #region AppUpgrade

        public async Task<object> GetAppUpgradeInfoFromShellAsync(Dictionary<string, object> param)
        {
            return await this.upgrade.GetLatestVersion();
        }

        public async Task<object> AppUpgradeFromShellAsync(Dictionary<string, object> param)
        {
            // Answers true once the upgrade call completes; an exception from it propagates.
            await this.upgrade.Upgrade((dynamic)param["mandatory"]);

            return true;
        }

        #endregion

        #region SelectFile
        public async Task<object> SelectFileFromShellAsync(Dictionary<string, object> param)
        {
            // The task source carries the dialog's result back from the action the UIExecute
            // subscriber runs; with no subscriber the action never runs and the task never
            // completes.
            var tcs = new TaskCompletionSource<GameLibraryResponse<string>>();

            UIExecute?.Invoke(new Action(() =>
            {
                // The dialog is disposed only after its result has been set.
                using (var f = new OpenFileDialog())
                {
                    f.RestoreDirectory = true;

                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        tcs.SetResult(new GameLibraryResponse<string>
                        {
                            Success = true,
                            Data = f.FileName.Replace(@"\", @"\\")
                        });
                    }
                    else
                    {
                        // Cancelling or closing the dialog answers Success false with the reason
                        // "Cancel".
                        tcs.SetResult(new GameLibraryResponse<string>
                        {
                            Success = false,
                            FailureReason = "Cancel"
                        });
                    }
                }
            }));

            return await tcs.Task;
        }

        #endregion

        #region GameRank
        public async Task<object> GetGameRankListFromShellAsync(Dictionary<string, object> param)
        {
            return await this.gameRankProvider
                    .GetAsync((dynamic)param["isGlobal"]);
        }
        #endregion

        #region Notify/UIExecute/OpenInForeground
        private void OnNetworkChanged(bool connected)
        {
            // Network changes and game-list changes both go out through Notify, told apart by the
            // name string.
            Notify?.Invoke("NetworkChanged", connected);
        }

        private void OnGamesChanged(IEnumerable<GameInfo> games)
        {
            Notify?.Invoke("GamesChanged", games);
        }

        private void OnLibraryConnecting(Action action)
        {
            // Connecting actions go to UIExecute, while the launching and installing actions below
            // go to OpenInForeground.
            this.UIExecute?.Invoke(action);
        }

        private void OnGameLaunching(Action action)
        {
            this.OpenInForeground?.Invoke(action);
        }

        private void OnGameInstalling(Action action)
        {
            this.OpenInForeground?.Invoke(action);
        }

        private void OnOpening(Action action)
        {
            this.OpenInForeground?.Invoke(action);
        }
        #endregion
    }
}
