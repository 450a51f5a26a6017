/*
 * Signs in to an Epic account and reads its library. SetAccountInfoAsync pulls the authorization
 * code from the redirect page and trades it for tokens. GetAccessTokenAsync hands out the access
 * token and trades the refresh token for a new set when expiry is near. Tokens live in the
 * authentication field and in protected storage, guarded by one semaphore, and storage is read at
 * most once per instance. Library calls send the token as a bearer header and turn transport and
 * parse errors into GameLibraryException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Http;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;

namespace NordaDex.EpicPlugin.Model
{
    /// <summary>
    /// The Epic account: the sign-in redirect page's authorization code is exchanged for tokens at
    /// the account service, the refresh token is kept in protected storage, and the library service
    /// gives the owned items and their play time.
    /// </summary>
    public class EpicAccount : IEpicAccount
    {
        /// <summary>
        /// Public because the login form builds its sign-in address with it.
        /// </summary>
        public const string EPIC_CLIENT_ID = "YOUR_EPIC_CLIENT_ID";
        /// <summary>
        /// Sent together with the client id as the basic credentials of every token request.
        /// </summary>
        private const string EPIC_CLIENT_SECRET = "YOUR_EPIC_CLIENT_SECRET";
        private const string EPIC_CREDENTIALS_KEY = "NordaDex.Epic";
        private const string EPIC_TOKEN_URL = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token";
        private const string EPIC_ITEMS_URL = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true";
        private const string EPIC_PLAYTIME_URL_FORMAT = "https://library-service.live.use1a.on.epicgames.com/library/api/public/playtime/account/{0}/all";

        private readonly IDataProtectionStorage dataProtection;
        private readonly IHttpClient httpClient;
        /// <summary>
        /// Guards authentication and readOnlyOnce. It is held only around those fields and storage,
        /// never across a token request.
        /// </summary>
        private readonly SemaphoreSlim epicAccountSemaphore = new SemaphoreSlim(1, 1);
        private EpicAuthentication authentication;
        /// <summary>
        /// Set on the first read. After LogOutAsync clears the field, storage is not read again, so
        /// the account reads as logged out until new tokens are saved.
        /// </summary>
        private bool readOnlyOnce;

        public EpicAccount(IDataProtectionStorage dataProtection, IHttpClient httpClient)
        {
            this.dataProtection = dataProtection;
            this.httpClient = httpClient;
        }

        /// <summary>
        /// True once the code on the redirect page is exchanged, false when the exchange fails, and
        /// null while the page holds no code.
        /// </summary>
        public async Task<bool?> SetAccountInfoAsync(string content)
        {
            // Takes the JSON string value of authorizationCode anywhere in the page:
            // "authorizationCode": "abc" gives abc. Null content counts as empty, so the method
            // returns null.
            var code = Regex.Match(content ?? string.Empty, @"""authorizationCode""\s*:\s*""([^""]+)""");
            if (!code.Success)
            {
                return null;
            }

            // The code is URL-encoded into a form body that asks for eg1 tokens.
            var tokens = await RequestTokensAsync("grant_type=authorization_code&code=" + WebUtility.UrlEncode(code.Groups[1].Value) + "&token_type=eg1");
            if (tokens == null)
            {
                return false;
            }

            await SaveAsync(tokens);
            return true;
        }

        /// <summary>
        /// Checks only that a refresh token is held; the service is not contacted.
        /// </summary>
        public async Task<bool> IsLoggedinAsync() => !string.IsNullOrEmpty((await GetAuthenticationAsync())?.RefreshToken);

        public async Task LogOutAsync()
        {
            try
            {
                await epicAccountSemaphore.WaitAsync();
                authentication = null;
                await dataProtection.DeleteAsync(EPIC_CREDENTIALS_KEY);
            }
            finally
            {
                epicAccountSemaphore.Release();
            }
        }

        public async Task<List<EpicAppInfo>> GetOwnedAppsAsync()
        {
            var items = await GetAsync<JObject>(EPIC_ITEMS_URL);
            // A null Apps list becomes empty. Apps and records are paired by index.
            var apps = items.ToObject<EpicAppList>().Apps ?? new List<EpicAppInfo>();

            // The items name the app "appName", where the play time names it "artifactId".
            var records = (JArray)items["records"];
            for (var i = 0; i < apps.Count; i++)
            {
                // An AppName that was already read is kept; only a missing one is taken from the
                // matching record.
                apps[i].AppName = apps[i].AppName ?? (string)records[i]["appName"];
                apps[i].Owned = true;
            }

            return apps;
        }

        public async Task<List<EpicAppInfo>> GetPlayTimeAsync()
        {
            // With no one logged in the id is null, but GetAsync asks for the token before
            // sending, so it throws UserNotLoggedIn and nothing is sent.
            var accountId = (await GetAuthenticationAsync())?.AccountId;
            // A null answer becomes an empty list.
            return await GetAsync<List<EpicAppInfo>>(string.Format(EPIC_PLAYTIME_URL_FORMAT, accountId)) ?? new List<EpicAppInfo>();
        }

        private async Task<T> GetAsync<T>(string url)
        {
            // The token is fetched outside the try, so its GameLibraryException reaches the caller
            // unchanged.
            var headers = new Dictionary<string, string> { { "Authorization", "bearer " + await GetAccessTokenAsync() } };
            try
            {
                return await httpClient.GetAsync<T>(new Uri(url), headers);
            }
            catch (Exception e) when (e is CustomHttpException || e is HttpRequestException || e is WebException || e is JsonException)
            {
                Logger.Exception("Throw an exception when get the epic library", e);
                // Transport and parse errors all become InvalidResponse.
                throw new GameLibraryException(GameLibraryExceptionType.InvalidResponse);
            }
        }

        /// <summary>
        /// The access token, refreshed when it has expired; a refused refresh token signs out.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            var current = await GetAuthenticationAsync();
            if (string.IsNullOrEmpty(current?.RefreshToken))
            {
                throw new GameLibraryException(GameLibraryExceptionType.UserNotLoggedIn);
            }

            // Keeps a one-minute margin. For example, a token expiring at 12:00:30 is refreshed at
            // 11:59:45, with 45 seconds left.
            if (!string.IsNullOrEmpty(current.AccessToken) && current.ExpiresAt > DateTime.UtcNow.AddMinutes(1))
            {
                return current.AccessToken;
            }

            var tokens = await RequestTokensAsync("grant_type=refresh_token&refresh_token=" + WebUtility.UrlEncode(current.RefreshToken) + "&token_type=eg1");
            if (tokens == null)
            {
                // A refused refresh signs out, deleting the stored tokens, before reporting
                // TokenExpired.
                await LogOutAsync();
                throw new GameLibraryException(GameLibraryExceptionType.TokenExpired);
            }

            // The new set replaces the old one whole, refresh token included.
            await SaveAsync(tokens);
            return tokens.AccessToken;
        }

        private async Task SaveAsync(EpicAuthentication tokens)
        {
            try
            {
                await epicAccountSemaphore.WaitAsync();
                authentication = tokens;
                await dataProtection.WriteAsync(EPIC_CREDENTIALS_KEY, tokens);
            }
            finally
            {
                epicAccountSemaphore.Release();
            }
        }

        private async Task<EpicAuthentication> GetAuthenticationAsync()
        {
            try
            {
                await epicAccountSemaphore.WaitAsync();
                // Only the first call with no tokens in memory reads storage.
                if (authentication == null && !readOnlyOnce)
                {
                    readOnlyOnce = true;
                    authentication = await dataProtection.ReadAsync<EpicAuthentication>(EPIC_CREDENTIALS_KEY);
                }

                return authentication;
            }
            finally
            {
                epicAccountSemaphore.Release();
            }
        }

        /// <summary>The account service's answer to a token request, or null when it refuses it.</summary>
        private static async Task<EpicAuthentication> RequestTokensAsync(string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(EPIC_TOKEN_URL);
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/x-www-form-urlencoded";
            // The basic credentials are the base64 of the UTF-8 text: client id, a colon and the
            // secret.
            request.Headers[HttpRequestHeader.Authorization] = "basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(EPIC_CLIENT_ID + ":" + EPIC_CLIENT_SECRET));
            try
            {
                // Disposing the writer closes the request stream, which finishes the body before
                // the response is requested.
                using (var writer = new StreamWriter(await request.GetRequestStreamAsync()))
                {
                    await writer.WriteAsync(body);
                }

                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject<EpicAuthentication>(await reader.ReadToEndAsync());
                }
            }
            catch (WebException e)
            {
                Logger.Exception("Epic token request refused", e);
                return null;
            }
        }
    }
}
