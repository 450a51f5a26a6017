/*
 * Account operations that the library and login presenter use: sign-in from page text, login
 * state, sign-out, owned items and play time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.EpicPlugin.Model
{
    public interface IEpicAccount
    {
        Task<bool?> SetAccountInfoAsync(string content);

        Task<bool> IsLoggedinAsync();

        Task LogOutAsync();

        Task<List<EpicAppInfo>> GetOwnedAppsAsync();

        Task<List<EpicAppInfo>> GetPlayTimeAsync();
    }
}
