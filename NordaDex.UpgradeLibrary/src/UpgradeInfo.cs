/*
 * Result of a version check, split into mandatory and optional upgrade channels.
 */
namespace NordaDex.UpgradeLibrary
{
    public class UpgradeInfo
    {
        public UpgradeVersion Mandatory { get; set; }
        public UpgradeVersion Optional { get; set; }

    }
}
