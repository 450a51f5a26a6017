/*
 * One upgrade channel: its offered version string and whether it applies.
 */
namespace NordaDex.UpgradeLibrary
{
    public class UpgradeVersion
    {
        public string Version { get; set; }
        public bool HasUpgrade { get; set; }
    }
}
