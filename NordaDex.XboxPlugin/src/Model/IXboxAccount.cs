/*
 * Declares the account contract: finish sign-in from a returned URI, check or end the session, and
 * fetch app metadata by family name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaDex.XboxPlugin.Model
{
    public interface IXboxAccount
    {
        Task<bool?> SetAccountInfoAsync(Uri uri);
        Task<bool> IsLoggedinAsync();
        Task LogOutAsync();
        Task<List<GameMetadata>> GetWebApps();
        Task<List<GameMetadata>> GetWebAppDetails(IEnumerable<string> familyNames);
    }
}
