/*
 * Holds a single Battle.net account record, an access code and a region, for the plugin. The
 * record is loaded lazily from protected storage and guarded by a one-slot semaphore. Logging in
 * stores the code taken from the login page content, and logging out blanks that code and saves
 * the record again. When no region is stored, the region comes from the machine's country setting.
 */
namespace NordaDex.BattleNetPlugin.Model
{
    using Core.Storage;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;

    public class BattleNetAccount : IBattleNetAccount
    {
        private readonly IDataProtectionStorage dataProtection;
        private const string BATTLENET_CREDENTIALS_KEY = "BattleNetUser";

        /// <summary>
        /// With one slot, only one caller at a time reads or changes battleAccount or writes it to
        /// storage.
        /// </summary>
        private SemaphoreSlim battleNetAccountSemaphore = new SemaphoreSlim(1, 1);
        private BattleNetAccountInfo battleAccount = new BattleNetAccountInfo();
        /// <summary>
        /// Stays true after the first storage read, so stored data is read at most once per
        /// instance, even after logout empties the code.
        /// </summary>
        private bool readOnlyOnce;
        private static readonly Dictionary<string, string> battleNetCountryMap = new Dictionary<string, string> {
            {"MX", "US"},
            {"BR", "US"},
            {"GB", "EU"},
            {"ES", "EU"},
            {"FR", "EU"},
            {"RU", "EU"},
            {"DE", "EU"},
            {"PT", "EU"},
            {"IT", "EU"},
            {"KR", "ASIA"},
            {"TW", "ASIA"},
            {"CN", "CN"}
        };

        public BattleNetAccount(IDataProtectionStorage dataProtection) => this.dataProtection = dataProtection;
        /// <summary>
        /// A user counts as logged in exactly when a non-empty access code is held.
        /// </summary>
        public async Task<bool> IsLoggedinAsync() => !string.IsNullOrEmpty((await GetBattleNetAccount()).AccessCode);
        public async Task LogOutAsync()
        {
            // Loads the stored account first, so that logging out clears it even before any read.
            await GetBattleNetAccount();
            try
            {
                await battleNetAccountSemaphore.WaitAsync();
                if (!string.IsNullOrEmpty(battleAccount.AccessCode))
                {
                    battleAccount.AccessCode = string.Empty;
                    await dataProtection.WriteAsync(BATTLENET_CREDENTIALS_KEY, battleAccount);
                }
            }
            finally
            {
                battleNetAccountSemaphore.Release();
            }
        }
        public async Task<bool> SetAccountInfoAsync(string content, string region)
        {
            // IndexOf gives -1 when "code=" is missing, which makes nStart 4 and fails the check
            // below. If content is "...?code=abc", the stored code is "abc", together with
            // anything that follows it.
            int nStart = content.IndexOf("code=") + "code=".Length;
            if (nStart >= "code=".Length)
            {
                try
                {
                    await battleNetAccountSemaphore.WaitAsync();
                    battleAccount.AccessCode = content.Substring(nStart);
                    battleAccount.Region = region;
                    await dataProtection.WriteAsync(BATTLENET_CREDENTIALS_KEY, battleAccount);
                    return true;
                } finally
                {
                    battleNetAccountSemaphore.Release();
                }
            }
            return false;
        }
        /// <summary>
        /// Only a null Region falls back to the machine region. An empty stored region is returned
        /// as it is.
        /// </summary>
        public async Task<string> GetRegion() => (await GetBattleNetAccount()).Region ?? GetCurrentUserRegion();
        private async Task<BattleNetAccountInfo> GetBattleNetAccount()
        {
            try
            {
                await battleNetAccountSemaphore.WaitAsync();
                // Storage is read only when no code is held in memory and no read has happened
                // yet. A null result keeps the current record.
                if (string.IsNullOrEmpty(battleAccount.AccessCode) && !readOnlyOnce)
                {
                    readOnlyOnce = true;
                    var battleAccountTemp = await dataProtection.ReadAsync<BattleNetAccountInfo>(BATTLENET_CREDENTIALS_KEY);
                    if (battleAccountTemp != null)
                    {
                        battleAccount = battleAccountTemp;
                    }
                }
                return battleAccount;
            }
            finally
            {
                battleNetAccountSemaphore.Release();
            }
        }
        private string GetCurrentUserRegion()
        {
            // Countries not in the map default to "US". For example, "FR" gives "EU" and "JP"
            // gives "US".
            var countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            if (!battleNetCountryMap.ContainsKey(countryCode))
            {
                return "US";
            }
            return battleNetCountryMap[countryCode];
        }
    }

    public class BattleNetAccountInfo
    {
        public string AccessCode { get; set; }
        public string Region { get; set; }
    }
}
