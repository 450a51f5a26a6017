/*
 * Starts the launcher and lets only one copy run at a time. SingleWindow takes a named mutex; a
 * second copy brings the existing window forward and exits before doing any other work. The first
 * copy then binds interfaces to implementations in the default container, starts logging and
 * metrics, sets the security protocol and runs the main form until it closes. The container must
 * be filled before Logger, MetricsCollector or the form are used, because they and the presenter
 * resolve their services through it.
 */
using NordaDex.Common.Ioc;
using NordaDex.Common.Security;
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Metrics;
using NordaDex.Utilities;
using System;
using System.Windows.Forms;

namespace NordaDex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Single window.
            SingleWindow();

            // Container init.
            ContainerInit();

            // Runs after ContainerInit, by which point the ILogger and IMetricsCollector
            // implementations have been registered.
            Logger.Initialize();
            MetricsCollector.Initialize();
            Logger.Info("Launching NordaDex");
            SecurityProtocol.SetSecurityProtocol();
            MetricsCollector.CollectArenaLaunchMetrics();

            // Visual styles and text rendering must be set before any window is created, so these
            // calls come before the form is built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks on the message loop until the main form closes, and Main returns after that.
            Application.Run(new MainForm());
        }

        private static void ContainerInit()
        {
            // The provider's factory always returns SimpleContainer.Default, so the registrations
            // made below on that same instance are the ones the service locator sees.
            ServiceLocator.SetContainerProvider(new ContainerProvider(() => { return SimpleContainer.Default; }));
            // Registry views and game libraries are registered under string keys ("x86", "x64",
            // "steam", "battle.net" and so on); a lookup must pass exactly the same key string to
            // get that implementation.
            SimpleContainer.Default.Register<Core.Registry.IRegistry, Common.Registry.Registry32>("x86");
            SimpleContainer.Default.Register<Core.Registry.IRegistry, Common.Registry.Registry64>("x64");
            SimpleContainer.Default.Register<Common.Logging.IFileLoggerConfiguration, Common.Logging.FileLoggerConfiguration>();
            SimpleContainer.Default.Register<Core.Logging.ILogger, Common.Logging.TextFileLogger>();
            SimpleContainer.Default.Register<Core.Http.IHttpClient, Common.Http.CustomHttpClient>();
            SimpleContainer.Default.Register<Core.Storage.ICredentialStorage, Common.Storage.CredentialStorage>();
            SimpleContainer.Default.Register<Core.Storage.IDataProtectionStorage, Common.Storage.DataProtectionStorage>();
            // The keyless IMetricsCollector registration and the "upe" one are separate entries
            // for the same interface, told apart only by the key.
            SimpleContainer.Default.Register<Core.Metrics.IMetricsCollector, Common.Metrics.ArenaMetricsCollector>();
            SimpleContainer.Default.Register<Core.Metrics.IMetricsCollector, Common.Metrics.UpeMetricsCollector>("upe");
            SimpleContainer.Default.Register<UpgradeLibrary.IUpgrade, UpgradeLibrary.ArenaUpgrade>();
            SimpleContainer.Default.Register<Core.Device.IDevice, Common.Device.Device>();
            SimpleContainer.Default.Register<SteamPlugin.Model.ISteamAccount, SteamPlugin.Model.SteamAccount>();
            SimpleContainer.Default.Register<XboxPlugin.Model.IXboxAccount, XboxPlugin.Model.XboxAccount>();
            SimpleContainer.Default.Register<EpicPlugin.Model.IEpicAccount, EpicPlugin.Model.EpicAccount>();
            SimpleContainer.Default.Register<BattleNetPlugin.Model.IBattleNetAccount, BattleNetPlugin.Model.BattleNetAccount>();
            SimpleContainer.Default.Register<Core.GameLibrary.IGameLibrary, XboxPlugin.XboxLibrary>("xbox");
            SimpleContainer.Default.Register<Core.GameLibrary.IGameLibrary, SteamPlugin.SteamLibrary>("steam");
            SimpleContainer.Default.Register<Core.GameLibrary.IGameLibrary, EpicPlugin.EpicLibrary>("epic");
            SimpleContainer.Default.Register<Core.GameLibrary.IGameLibrary, BattleNetPlugin.BattleNetLibrary>("battle.net");
            SimpleContainer.Default.Register<Core.GameLibrary.ICustomGame, CustomGamePlugin.CustomGameLibrary>();
            SimpleContainer.Default.Register<Model.IGameLibrariesManager, Model.GameLibrariesManager>();
            SimpleContainer.Default.Register<Model.ISystemInfoProvider, Model.SystemInfoProvider>();
            SimpleContainer.Default.Register<Model.IGameRankProvider, Model.GameRankProvider>();
            SimpleContainer.Default.Register<Model.IShellMethodWrapper, Model.ShellMethodWrapper>();
        }
        /// <summary>
        /// Kept in a static field so the mutex object and its ownership live for the whole process,
        /// not just for the call that created it.
        /// </summary>
        private static System.Threading.Mutex mutex;
        private static void SingleWindow()
        {
            // refere LastWindowHandle:
            // https://stackoverflow.com/questions/11969024/how-to-check-if-my-process-is-already-running/11969058#11969058
            // https://stackoverflow.com/questions/657962/activate-a-window-by-process-name/663596#663596
            var isOwned = false;
            // Asks for initial ownership; isOwned comes back false when another process already
            // holds a mutex of this name, which is built from "NordaDex-" and the current
            // identity's account domain name.
            mutex = new System.Threading.Mutex(true,
                string.Format("NordaDex-{0}", Environment.UserDomainName),
                out isOwned);
            if (!isOwned)
            {
                // https://stackoverflow.com/questions/4625249/finding-the-main-window-handle-from-a-process-with-multiple-windows
                var handle = IntPtr.Zero;
                try
                {
                    // MainForm saves its handle here as an int when it is built, so the value is
                    // cast back to IntPtr; a settings read that throws is logged and leaves the
                    // handle at zero.
                    handle = (IntPtr)Properties.Settings.Default.LastWindowHandle;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Cannot get last window handle", ex);
                }
                if (handle == IntPtr.Zero)
                {
                    // When no handle was saved, falls back to a lookup by the window title "NordaDex".
                    handle = NativeAPIs.FindWindow(null, "NordaDex");
                }
                if (handle != IntPtr.Zero)
                {
                    NativeAPIs.SwitchToThisWindow(handle, true);
                }
                // Exits with code 0 even when no window was found, so a second copy never reaches
                // ContainerInit or creates a form.
                Environment.Exit(0);
            }
        }
    }
}
