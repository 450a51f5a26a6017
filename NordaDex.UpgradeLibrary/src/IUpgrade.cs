/*
 * Contract for checking the latest version and installing an upgrade.
 */
using System.Threading.Tasks;

namespace NordaDex.UpgradeLibrary
{
    public interface IUpgrade
    {
        Task Upgrade(bool mandatory);
        Task<UpgradeInfo> GetLatestVersion();
    }
}
