/*
 * Reports facts about the machine, app and network: region, UI language, app version, the
 * first-run and post-update flags, and internet connectivity. Each property computes a fresh value
 * on every read. The first-run flag is kept in a current-user registry value that SetRunOnce sets
 * to true. System network status changes are forwarded as the NetworkChanged event, carrying the
 * current connectivity.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Registry;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Windows.Networking.Connectivity;
using Windows.System.UserProfile;

namespace NordaDex.Model
{
    public class SystemInfoProvider : ISystemInfoProvider
    {
        private const string RUN_ONCE = "runonce";
        private readonly IRegistry registry;

        public SystemInfoProvider([PreferredParameter("x86")] IRegistry registry)
        {
            this.registry = registry;

            // From construction on, every system network status change raises NetworkChanged.
            NetworkInformation.NetworkStatusChanged += OnNetworkChanged;
        }

        #region Private
        private string GetLanguage()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;

            // Brazilian Portuguese keeps its region tag; other Portuguese cultures fall through to
            // plain pt.
            if (culture.Name.Contains("pt-BR"))
            {
                return "pt-BR";
            }

            var languageName = culture.TwoLetterISOLanguageName;

            if (languageName == "zh")
            {
                // Chinese cultures return the culture name two parent levels up instead of the
                // bare zh.
                return culture.Parent.Parent.Name;
            }
            else if (languageName == "sr")
            {
                // Every Serbian culture maps to Latin script, whichever script the UI culture
                // uses.
                return "sr-Latn";
            }

            return languageName;
        }

        private bool GetIsFirstRun()
        {
            // A value that is missing or that Read can't return counts as first run; otherwise the
            // stored flag is inverted.
            if (registry.Read(RegistryHive.CurrentUser, "SOFTWARE\\Evritra\\NordaDex\\", RUN_ONCE, out bool isRun))
            {
                return !isRun;
            }

            return true;
        }

        private bool IsRelaunchAfterUpdated()
        {
            var commandLineArgs = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so this matches exactly one argument equal to /update
            // in any letter case; any extra arguments make it false.
            return commandLineArgs != null && commandLineArgs.Length == 2 && commandLineArgs[1].Equals("/update", StringComparison.OrdinalIgnoreCase);
        }

        private void OnNetworkChanged(object sender)
        {
            // The event argument is the connectivity read again at the moment of the change.
            NetworkChanged?.Invoke(IsNetworkConnected);
        }
        #endregion

        public MachineInfo MachineInfo
        {
            get => new MachineInfo
            {
                Region = GlobalizationPreferences.HomeGeographicRegion,
                Language = GetLanguage()
            };
        }

        public AppInfo AppInfo
        {
            get => new AppInfo
            {
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                IsFirstRun = GetIsFirstRun(),
                IsRelaunchAfterUpdated = IsRelaunchAfterUpdated(),
            };
        }

        public bool IsNetworkConnected
        {
            get
            {
                ConnectionProfile internetConnectionProfile = NetworkInformation.GetInternetConnectionProfile();

                if (internetConnectionProfile == null)
                {
                    return false;
                }

                // Only full internet access counts; local-only or constrained connectivity returns
                // false.
                return internetConnectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
            }
        }

        public event Action<bool> NetworkChanged;

        public void SetRunOnce()
        {
            // After this write, GetIsFirstRun reads true and AppInfo reports IsFirstRun as false.
            registry.Write(RegistryHive.CurrentUser, "SOFTWARE\\Evritra\\NordaDex\\", RUN_ONCE, true);
        }
    }
}
