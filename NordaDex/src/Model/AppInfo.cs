/*
 * Holds the app version plus first-run and post-update relaunch flags.
 */
namespace NordaDex.Model
{
    public class AppInfo
    {
        public string AppVersion { get; set; }

        public bool IsFirstRun { get; set; }

        public bool IsRelaunchAfterUpdated { get; set; }
    }
}
