/*
 * Async contract for an account session: check login, log out, store account content for a region,
 * and read the region back.
 */
using System.Threading.Tasks;

namespace NordaDex.BattleNetPlugin.Model
{
    public interface IBattleNetAccount
    {
        Task<bool> IsLoggedinAsync();

        Task LogOutAsync();

        Task<bool> SetAccountInfoAsync(string content, string region);

        Task<string> GetRegion();
    }
}
