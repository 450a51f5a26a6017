/*
 * Keeps one Steam account ID and fetches that account's owned games from the public Steam
 * community site. SetAccountInfoAsync extracts the ID from page content and stores it under one
 * key, GetSteamId reads that key back lazily, and LogOutAsync clears both copies. GetWebAppsAsync
 * first asks the XML profile endpoint whether the profile is private, then scrapes the games array
 * from the HTML games page. One semaphore guards the changes to the shared steamId field.
 */
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Http;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NordaDex.SteamPlugin.Model
{
    public class SteamAccount : ISteamAccount
    {
        private readonly IDataProtectionStorage dataProtection;
        private readonly IHttpClient httpClient;

        private const string STEAM_CREDENTIALS_KEY = "SteamUser";
        private const string STEAM_GAMES_URL_FORMAT = "https://steamcommunity.com/profiles/{0}/games?tab=all";

        /// <summary>
        /// Cached ID; null or empty means no account is known, which IsLoggedinAsync reports as
        /// logged out.
        /// </summary>
        private string steamId;

        /// <summary>
        /// Allows one holder at a time and is taken around every write to steamId and its stored
        /// copy.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim steamAccountSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Set on the first storage read, so the stored ID is loaded at most once per instance,
        /// even after LogOutAsync.
        /// </summary>
        private bool readOnlyOnce;

        public SteamAccount(IDataProtectionStorage dataProtection, IHttpClient httpClient)
        {
            this.dataProtection = dataProtection;
            this.httpClient = httpClient;
        }

        public async Task<bool> IsLoggedinAsync()
        {
            return !string.IsNullOrEmpty(await GetSteamId());
        }

        public async Task LogOutAsync()
        {
            // Cheap check outside the lock, repeated inside because another caller may have
            // cleared the ID meanwhile.
            if (!string.IsNullOrEmpty(steamId))
            {
                try
                {
                    await steamAccountSemaphore.WaitAsync();
                    if (!string.IsNullOrEmpty(steamId))
                    {
                        steamId = string.Empty;
                        await dataProtection.DeleteAsync(STEAM_CREDENTIALS_KEY);
                    }
                }
                finally
                {
                    steamAccountSemaphore.Release();
                }
            }
        }

        public async Task<bool?> SetAccountInfoAsync(string content)
        {
            // Needs quoted digits, e.g. g_steamID = "12345" gives "12345"; an unquoted or
            // non-numeric value gives no match and the method returns null.
            var idMatch = Regex.Match(content, @"g_steamID = ""(\d+)""");

            if (idMatch.Success)
            {
                try
                {
                    await steamAccountSemaphore.WaitAsync();
                    steamId = idMatch.Groups[1].Value;
                    await dataProtection.WriteAsync(STEAM_CREDENTIALS_KEY, steamId);
                    return true;
                }
                catch (Exception)
                {
                    // An exception while storing yields false, unlike null for content without an
                    // ID.
                    return false;
                }
                finally
                {
                    steamAccountSemaphore.Release();
                }
            }

            return null;
        }

        private async Task<bool> CheckAccountIsPrivate(string steamId)
        {
            // The games URL already carries a query string, so the XML flag is appended with an
            // ampersand.
            var requestUrl = string.Format(STEAM_GAMES_URL_FORMAT, steamId) + "&xml=1";

            var steamAccountProfile = await httpClient.GetAsync<SteamAccountProfile>(new Uri(requestUrl), null, false);
            // Only a non-empty Error in the parsed profile counts as private; a null profile
            // counts as public.
            return !string.IsNullOrEmpty(steamAccountProfile?.Error);
        }

        public async Task<IEnumerable<SteamAppInfo>> GetWebAppsAsync()
        {
            var steamId = await GetSteamId();
            if (string.IsNullOrEmpty(steamId))
            {
                throw new GameLibraryException(GameLibraryExceptionType.NotAuthenticated);
            }

            try
            {
                // The privacy check sits inside the try, so its HTTP failures map to
                // InvalidResponse just like those of the page fetch.
                if (await CheckAccountIsPrivate(steamId))
                {
                    throw new GameLibraryException(GameLibraryExceptionType.PrivateAccountProfile);
                }
                var requestUrl = string.Format(STEAM_GAMES_URL_FORMAT, steamId);
                var page = await httpClient.GetAsync<string>(new Uri(requestUrl), null, false);
                if (!string.IsNullOrEmpty(page))
                {
                    string startLabel = "var rgGames =";
                    // The games array is embedded in page script after this label; without the
                    // label the method falls through and returns null.
                    var start = page.IndexOf(startLabel);
                    if (start != -1)
                    {
                        var contentStart = start + startLabel.Length;
                        var end = page.IndexOf(";", contentStart);

                        // A semicolon must follow the label, but its position does not bound the
                        // parse.
                        if (end != -1)
                        {
                            // The array is read up to its own closing bracket, since a game's name may hold a semicolon.
                            var jsonResult = JsonSerializer.CreateDefault().Deserialize<List<SteamAppInfo>>(new JsonTextReader(new StringReader(page.Substring(contentStart))));
                            // Select is lazy, so Owned is set only as callers enumerate the
                            // result; a null parse returns null.
                            return jsonResult?.Select(app => { app.Owned = true; return app; });
                        }
                    }
                }
            }
            catch (CustomHttpException e)
            {
                Logger.Exception("Throw an exception when get the web steam apps", e);
                throw new GameLibraryException(GameLibraryExceptionType.InvalidResponse);
            }
            catch (HttpRequestException e)
            {
                Logger.Exception("Throw an exception when get the web steam apps", e);
                throw new GameLibraryException(GameLibraryExceptionType.InvalidResponse);
            }
            catch (System.Net.WebException e)
            {
                Logger.Exception("Throw an exception when get the web steam apps", e);
                throw new GameLibraryException(GameLibraryExceptionType.InvalidResponse);
            }

            return null;
        }

        private async Task<string> GetSteamId()
        {
            if (string.IsNullOrEmpty(steamId) && !readOnlyOnce)
            {
                try
                {
                    await steamAccountSemaphore.WaitAsync();
                    if (string.IsNullOrEmpty(steamId) && !readOnlyOnce)
                    {
                        // Set before the read, so a failed or empty read is not retried on later
                        // calls.
                        readOnlyOnce = true;
                        steamId = await dataProtection.ReadAsync<string>(STEAM_CREDENTIALS_KEY);
                    }
                }
                finally
                {
                    steamAccountSemaphore.Release();
                }
            }

            return steamId;
        }
    }
}
