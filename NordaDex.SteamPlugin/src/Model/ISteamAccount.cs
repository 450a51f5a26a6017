/*
 * Contract for Steam sign-in state: checking it, logging out, storing account info from page
 * content, and listing web apps.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.SteamPlugin.Model
{
    public interface ISteamAccount
    {
        Task<bool> IsLoggedinAsync();
        Task LogOutAsync();
        Task<bool?> SetAccountInfoAsync(string content);
        Task<IEnumerable<SteamAppInfo>> GetWebAppsAsync();
    }
}
