/*
 * Manages a Microsoft account sign-in for Xbox Live and builds the list of PC games for that user,
 * merging title history with Game Pass catalog entries when the user appears to have Game Pass.
 * SetAccountInfoAsync turns the OAuth redirect code into tokens and stores the refresh token.
 * GetWebApps and GetWebAppDetails later load that token from protected storage, refresh it,
 * exchange the access token for a user token and then an XSTS token, and call titlehub with the
 * resulting header. Game Pass product ids are resolved first from a cache kept in protected
 * storage, then from the display catalog in batches that shrink after web errors, and new entries
 * are appended to that cache.
 */
using NordaDex.Core;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Http;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace NordaDex.XboxPlugin.Model
{
    public class XboxAccount : IXboxAccount
    {
        /// <summary>
        /// Guards authenticationData and the "NordaDex.Xbox" storage key. SemaphoreSlim is not
        /// reentrant, so no code may call LogOutAsync, or anything that reaches it, while holding
        /// this semaphore.
        /// </summary>
        private SemaphoreSlim xboxAccountSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards gamePassCached, readGamePassOnlyOnce and the "XboxGamePassCachedData" storage
        /// key.
        /// </summary>
        private SemaphoreSlim gamePassSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The {0} placeholder receives a comma-joined batch of product ids, so one request
        /// resolves a whole batch. For example, "A,B,C" asks for three products at once.
        /// </summary>
        private const string XBOX_GAMESPASS_PRODUCTDATA = "https://displaycatalog.mp.microsoft.com/v7.0/products?bigIds={0}&market=US&languages=en-us";

        private readonly IHttpClient httpClient;
        private readonly IDataProtectionStorage dataProtectionStorage;

        /// <summary>
        /// Holds the Microsoft account tokens. After a restart only RefreshToken is filled, read
        /// back from storage, and AccessToken is set only by RefreshToken.
        /// </summary>
        private AuthenticationResponse authenticationData;

        /// <summary>
        /// Cached XSTS result, reused by GetAuthorizationData until its NotAfter time passes.
        /// </summary>
        private AuthorizationResponse authorizationData;

        /// <summary>
        /// Set once storage has been read for the refresh token. It is never reset, so after
        /// LogOutAsync the token is not re-read from storage within the same instance.
        /// </summary>
        private bool readTokenOnlyOnce;
        /// <summary>
        /// Set once the Game Pass cache has been read from storage, so an empty or missing stored
        /// cache is not read again on every call.
        /// </summary>
        private bool readGamePassOnlyOnce;

        /// <summary>
        /// In-memory copy of every Game Pass metadata entry fetched so far. Lookups match on each
        /// entry's first Detail.Products id.
        /// </summary>
        private List<GameMetadata> gamePassCached;

        public XboxAccount(IDataProtectionStorage dataProtectionStorage, IHttpClient httpClient)
        {
            this.dataProtectionStorage = dataProtectionStorage;
            this.httpClient = httpClient;
        }

        /// <summary>
        /// If refresh token exist , it will think user have been logged in.
        /// All function will invalid after user log out.
        /// </summary>
        public async Task<bool> IsLoggedinAsync()
        {
            // On the first call this may read the refresh token from protected storage through
            // GetRefreshToken. After that it only checks the in-memory value.
            return !String.IsNullOrEmpty(await GetRefreshToken());
        }

        public async Task LogOutAsync()
        {
            try
            {
                // Clearing both token objects forces the next GetAuthorizationData call to fetch a
                // fresh XSTS token, and it makes IsLoggedinAsync return false.
                await xboxAccountSemaphore.WaitAsync();
                this.authenticationData = null;
                authorizationData = null;
                await dataProtectionStorage.DeleteAsync("NordaDex.Xbox");
            }
            finally
            {
                xboxAccountSemaphore.Release();
            }
        }

        public async Task<bool?> SetAccountInfoAsync(Uri uri)
        {
            try
            {
                Dictionary<string, string> result = null;

                // A redirect with no query string leaves result null and yields false.
                if (!string.IsNullOrEmpty(uri.Query))
                {
                    // '?' is a delimiter so the leading '?' of Query splits away. "?code=M1&lc=1"
                    // becomes {code: M1, lc: 1}. Values are not URL-decoded. A pair without '=' or
                    // a repeated key throws, and the catch below turns that into false.
                    result = ParseFragment(uri.Query, new char[] { '&', '?' });
                }

                if (result == null)
                {
                    return false;
                }

                // Returns true only when the code was exchanged and the refresh token stored.
                // Returns false on an error description or a failed exchange. Returns null when
                // the URI is neither a code nor an error, for example another path or a desktop
                // redirect carrying neither key.
                if (uri.AbsolutePath.Equals("/oauth20_desktop.srf"))
                {
                    if (result.ContainsKey("code"))
                    {
                        // The redirect_uri must match the one used in the authorize request, which
                        // is why it repeats the desktop redirect address.
                        string requestBody = "client_id=YOUR_CLIENT_ID" +
                                             "&code=" + result["code"] +
                                             "&grant_type=authorization_code" +
                                             "&redirect_uri=" + WebUtility.UrlEncode("https://login.live.com/oauth20_desktop.srf");

                        // GetTokens returns null when the response body cannot be deserialized. It
                        // throws on web errors, and the outer catch maps that to false.
                        authenticationData = await GetTokens("https://login.live.com/oauth20_token.srf", requestBody);

                        if (authenticationData != null)
                        {
                            try
                            {
                                // Only the refresh token is persisted. The access token lives in
                                // memory until the next RefreshToken call replaces it.
                                await xboxAccountSemaphore.WaitAsync();
                                await dataProtectionStorage.WriteAsync("NordaDex.Xbox", authenticationData.RefreshToken);
                                return true;
                            }
                            finally
                            {
                                xboxAccountSemaphore.Release();
                            }
                        }
                        return false;
                    }

                    // A desktop redirect with neither code nor error_description falls through to
                    // the null result.
                    if (result.ContainsKey("error_description"))
                    {
                        return false;
                    }
                }

                else if (uri.AbsolutePath.Equals("/err.srf"))
                {
                    if (result.ContainsKey("error_description"))
                    {
                        return false;
                    }
                }
                // Null tells the caller this URI is not a final result.
                return null;
            }

            catch (Exception)
            {
                // Any failure here, including a GameLibraryException thrown by GetTokens, is
                // reported as a plain false.
                return false;
            }
        }

        public async Task<List<GameMetadata>> GetWebApps()
        {
            // Unlike GetWebAppDetails, a missing token here is an error rather than an empty list.
            var refreshToken = await GetRefreshToken();
            if (String.IsNullOrEmpty(refreshToken))
            {
                throw new GameLibraryException(GameLibraryExceptionType.TokenNotFound);
            }

            // The token is refreshed on every call, before the try block, so refresh and XSTS
            // failures reach the caller as their own GameLibraryException types instead of
            // FailedToGetGames.
            await RefreshToken(refreshToken);
            var result = await GetAuthorizationData();
            // Only the first xui claim is used. GetAuthorizationData guarantees at least one
            // exists.
            string baseUrl = "https://titlehub.xboxlive.com/users/xuid(" + result.DisplayClaims.xui[0].xid + ")/titles/titlehistory/decoration/detail,image";
            Dictionary<string, string> reqHeader = new Dictionary<string, string>
            {
                { "x-xbl-contract-version", "2" },
                { "Authorization", "XBL3.0 x="+ result.DisplayClaims.xui[0].uhs + ";" + result.Token },
                { "Accept-Language", "en-US"},
            };

            try
            {
                var json = await httpClient.GetAsync<GameMetadataResponse>(new Uri(baseUrl), reqHeader, false);
                // Keeps only entries with an id, of type "Game", whose device list includes "PC".
                // A null device list excludes the entry.
                var installedMetadatas = json?.Metadatas?.Where(p => !string.IsNullOrEmpty(p.Id) && p.Type == "Game" && p.Devices?.Contains("PC") == true);

                //join game pass data 
                var isGamePass = await IsGamePass(result);
                // IsGamePass returns false on any error, so a failed inbox query silently skips
                // the Game Pass merge.
                if (isGamePass)
                {
                    var productIds = await GetGamePassProductIds();
                    var gamePassGames = await GetGamePassByProductIds(productIds);
                    // Game Pass entries come first, so when both sources share an Id the Game Pass
                    // entry wins. For example, [GP:X, GP:Y] merged with [X, Z] gives [GP:X, GP:Y,
                    // Z]. Ids are compared case-sensitively here.
                    return gamePassGames.Concat(installedMetadatas ?? Enumerable.Empty<GameMetadata>()).GroupBy(p => p.Id).Select(pair => pair.First()).ToList();
                }
                else
                {
                    // Returns null when the titlehub response or its metadata list is null.
                    return installedMetadatas?.ToList();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the fetch, filter or Game Pass steps becomes FailedToGetGames.
                // The original exception is logged only.
                Logger.Exception("Throw an exception when get the web xbox apps", ex);
                throw new GameLibraryException(GameLibraryExceptionType.FailedToGetGames);
            }
        }

        public async Task<List<GameMetadata>> GetWebAppDetails(IEnumerable<string> familyNames)
        {
            // A null or empty family-name list, or no stored token, returns an empty list without
            // any network call.
            if (familyNames?.Count() > 0 && !String.IsNullOrEmpty(await GetRefreshToken()))
            {
                try
                {
                    // GetRefreshToken above has already made authenticationData non-null with a
                    // non-empty refresh token.
                    await RefreshToken(authenticationData.RefreshToken);
                    var result = await GetAuthorizationData();
                    string baseUrl = "https://titlehub.xboxlive.com/titles/batch/decoration/detail,image";
                    Dictionary<string, string> reqHeader = new Dictionary<string, string>
                    {
                        { "x-xbl-contract-version", "2" },
                        { "Authorization", "XBL3.0 x="+ result.DisplayClaims.xui[0].uhs + ";" + result.Token },
                        { "Accept-Language", "en-US"},
                    };

                    List<GameMetadata> metadatas = new List<GameMetadata>();
                    // Family names are posted in batches of Constants.XBOX_GAMES_SPLITSIZE, each
                    // as a {"pfns": [...]} body. A batch with a null response adds nothing.
                    var splitFamilyNames = SplitIds(familyNames, Constants.XBOX_GAMES_SPLITSIZE);
                    foreach (var familyNameGroup in splitFamilyNames)
                    {
                        Dictionary<string, List<string>> id = new Dictionary<string, List<string>>
                        {
                            {"pfns", familyNameGroup.ToList() }
                        };

                        var json = await httpClient.PostAsync<GameMetadataResponse, Dictionary<string, List<string>>>(new Uri(baseUrl), id, reqHeader, false);
                        metadatas.AddRange(json?.Metadatas ?? new List<GameMetadata>());
                    }

                    foreach (var metadata in metadatas)
                    {
                        // The service may return ids in different casing, so each id is matched
                        // case-insensitively and replaced with the caller's spelling. For example,
                        // the caller's "Contoso.Game_abc" replaces a returned "CONTOSO.GAME_ABC".
                        // Entries with no match keep the returned id.
                        var realFamilyId = familyNames.FirstOrDefault(p => p.ToUpperInvariant() == metadata.Id.ToUpperInvariant());
                        if (!string.IsNullOrEmpty(realFamilyId))
                        {
                            metadata.Id = realFamilyId;
                        }
                    }

                    return metadatas;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Throw an exception when get the web xbox app detail", ex);
                    // Errors here, including token refresh failures, yield an empty list rather
                    // than an exception.
                    return new List<GameMetadata>();
                }
            }
            return new List<GameMetadata>();
        }

        private async Task<bool> IsGamePass(AuthorizationResponse authData)
        {
            try
            {
                // The inbox is filtered server-side to the Game Pass subscription category.
                string notificationUrl = "https://notificationinbox.xboxlive.com/users/" + authData.DisplayClaims.xui[0].xid + "/inbox?subscriptionCategory=Microsoft.Xbox.GamePass";
                Dictionary<string, string> notificationReqHeader = new Dictionary<string, string>
                {
                    { "x-xbl-contract-version", "2" },
                    { "Authorization", "XBL3.0 x="+ authData.DisplayClaims.xui[0].uhs + ";" + authData.Token },
                };

                var gamePassResponse = await httpClient.GetAsync<GamePassResponse>(new Uri(notificationUrl), notificationReqHeader, false);

                // True only if some returned notification carries that category. A null
                // NotificationItems list throws, and the catch turns that into false.
                return (gamePassResponse?.NotificationItems.Any(p => p.SubscriptionCategory == "Microsoft.Xbox.GamePass")) == true;
            }
            catch (Exception ex)
            {
                Logger.Exception("Throw an exception when get xbox game pass status", ex);
                return false;
            }
        }

        private async Task<IEnumerable<GameMetadata>> GetNewGamePassByProductIds(IEnumerable<string> productIds)
        {
            // The last argument differs from the titlehub calls, which pass false. These catalog
            // requests also send no auth header.
            var productResponse = await httpClient.GetAsync<GameProductResponse>(new Uri(string.Format(XBOX_GAMESPASS_PRODUCTDATA, string.Join(",", productIds))), null, true);
            // Products without a package family name still convert, with a null Id.
            // GetGamePassByProductIds filters them out later, but they are still cached.
            return productResponse?.Products?.Select(p => ConvertToGameMetadata(p)) ?? Enumerable.Empty<GameMetadata>();
        }

        private async Task<IEnumerable<GameMetadata>> GetRemainGamePassByProductIds(IEnumerable<string> productIds, IEnumerable<GameMetadata> existMetadatas, int splitSize)
        {
            // existProductIds is evaluated lazily, so it reflects existMetadatas as it stands each
            // time the filter below runs.
            var existProductIds = existMetadatas.SelectMany(p => p.Detail.Products.Select(q => q.Id));
            // Only ids not already present in existMetadatas are fetched, in batches of splitSize.
            var splitProductIds = SplitIds(productIds.Where(p => !existProductIds.Contains(p)), splitSize);
            List<GameMetadata> metaDatas = new List<GameMetadata>();
            foreach (var ids in splitProductIds)
            {
                try
                {
                    metaDatas.AddRange(await GetNewGamePassByProductIds(ids));
                }
                catch (WebException ex)
                {
                    // At batch size 1 a failing id is skipped and the rest continue. At any larger
                    // size the WebException propagates, discarding this call's results, so the
                    // caller can retry with smaller batches.
                    if (splitSize == 1)
                    {
                        continue;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            return metaDatas;
        }

        private async Task<IEnumerable<GameMetadata>> GetOnlineGamePassByProductIds(IEnumerable<string> productIds)
        {
            // With nothing to fetch, no request is made and the cache is not rewritten.
            if (productIds.Count() == 0)
            {
                return Enumerable.Empty<GameMetadata>();
            }

            List<GameMetadata> metaDatas = new List<GameMetadata>();
            try
            {
                // Retries shrink the batch size: the configured size first, then 10, then 1. At
                // size 1 individual failing products are dropped instead of failing the whole
                // list.
                metaDatas.AddRange(await GetRemainGamePassByProductIds(productIds, metaDatas, Constants.XBOX_GAMES_SPLITSIZE));
            }
            catch (WebException)
            {
                // A throw inside a catch clause is not caught by the sibling catch (Exception)
                // below. Only failures in the first attempt are logged there.
                try
                {
                    metaDatas.AddRange(await GetRemainGamePassByProductIds(productIds, metaDatas, 10));
                }
                catch (WebException)
                {
                    // On this last attempt each WebException is absorbed per id, so only non-web
                    // errors can escape.
                    metaDatas.AddRange(await GetRemainGamePassByProductIds(productIds, metaDatas, 1));
                }
            }

            catch (Exception e)
            {
                Logger.Exception("Throw an exception when get xbox game pass games metadatas", e);
            }

            // Whatever was fetched, even a partial result after a logged error, is appended to the
            // persistent cache.
            await WriteNewGamePassMetadata(metaDatas);

            return metaDatas;
        }

        private async Task<IEnumerable<GameMetadata>> GetGamePassByProductIds(IEnumerable<string> productIds)
        {
            if (productIds.Count() <= 0)
            {
                return Enumerable.Empty<GameMetadata>();
            }

            // Cached entries are served first, so only ids absent from the cache cost a network
            // request.
            var offlineMetaData = await GetOfflineGamePassByProductIds(productIds);
            // For example, requesting {A, B, C} with A cached leaves {B, C} for the online lookup.
            var unContainedProductIds = GetUnContainedProductIds(offlineMetaData, productIds);
            var onlineMetaData = await GetOnlineGamePassByProductIds(unContainedProductIds);

            // Entries with an empty Id are dropped from the result. A product without a package
            // family name therefore never reaches the game list, even though it stays cached.
            return onlineMetaData.Concat(offlineMetaData).Where(p => !string.IsNullOrEmpty(p.Id));
        }

        private IEnumerable<string> GetUnContainedProductIds(IEnumerable<GameMetadata> metaDatas, IEnumerable<string> productIds)
        {
            // Each cached entry is identified by its first product id, matching how
            // ConvertToGameMetadata builds Detail.Products with a single product.
            var localIds = metaDatas.Select(metaData => metaData.Detail.Products.FirstOrDefault().Id);
            return productIds.Except(localIds);
        }

        private async Task<IEnumerable<GameMetadata>> GetOfflineGamePassByProductIds(IEnumerable<string> productIds)
        {

            try
            {
                await gamePassSemaphore.WaitAsync();
                // The stored cache is read at most once per instance. After that only the
                // in-memory list, grown by WriteNewGamePassMetadata, is used.
                if ((gamePassCached?.Count ?? 0) <= 0 && !readGamePassOnlyOnce)
                {
                    readGamePassOnlyOnce = true;
                    gamePassCached = await dataProtectionStorage.ReadAsync<List<GameMetadata>>("XboxGamePassCachedData");
                }

                // Returns the cached entries whose first product id was requested, or an empty
                // sequence when nothing is cached.
                var metadatas = gamePassCached?.Where(p => productIds.Contains(p.Detail.Products.FirstOrDefault().Id))?.ToList();
                return metadatas ?? Enumerable.Empty<GameMetadata>();
            }
            finally
            {
                gamePassSemaphore.Release();
            }
        }

        private IEnumerable<IEnumerable<string>> SplitIds(IEnumerable<string> productIds, int splitSize)
        {
            var allIds = new List<IEnumerable<string>>();
            // Each batch is a lazy Skip/Take over the source, enumerated when the caller iterates
            // it. For example, 25 ids with size 10 give batches of 10, 10 and 5.
            for (int splitStart = 0; splitStart < productIds.Count(); splitStart += splitSize)
            {
                allIds.Add(productIds.Skip(splitStart).Take(splitSize));
            }
            return allIds;
        }

        private async Task<IEnumerable<string>> GetGamePassProductIds()
        {
            try
            {
                // Returns the ids listed in the Game Pass catalog list identified by this id.
                string notificationUrl = "https://catalog.gamepass.com/sigls/v2?id=fdd9e2a7-0fee-49f6-ad69-4354098401ff&language=en-us&market=US";
                var productIdResponses = await httpClient.GetAsync<List<ProductIdResponse>>(new Uri(notificationUrl), null, true);
                // Entries without an id are dropped. Any failure yields an empty sequence, and
                // GetGamePassByProductIds then returns no Game Pass games.
                return productIdResponses?.Where(p => !string.IsNullOrEmpty(p.Id))?.Select(p => p.Id) ?? Enumerable.Empty<string>();
            }
            catch (Exception e)
            {
                Logger.Exception("Throw an exception when get xbox game pass games", e);
                return Enumerable.Empty<string>();
            }
        }

        private async Task WriteNewGamePassMetadata(IEnumerable<GameMetadata> metadatas)
        {
            // An empty batch leaves both the memory and storage copies untouched.
            if (metadatas.Count() <= 0)
            {
                return;
            }

            try
            {
                await gamePassSemaphore.WaitAsync();
                // New entries are appended without checking for duplicates.
                // GetUnContainedProductIds keeps callers from fetching ids already cached.
                if ((gamePassCached?.Count ?? 0) <= 0)
                {
                    gamePassCached = metadatas.ToList();
                }
                else
                {
                    gamePassCached.AddRange(metadatas);
                }

                // The whole list is rewritten under the cache key on each append.
                await dataProtectionStorage.WriteAsync("XboxGamePassCachedData", gamePassCached);
            }
            finally
            {
                gamePassSemaphore.Release();

            }
        }

        private async Task RefreshToken(string oldRefreshToken)
        {
            // The returned refresh token replaces the stored one below, so the newest token is
            // always the one persisted.
            string requestBody = "client_id=YOUR_CLIENT_ID" +
                                 "&grant_type=refresh_token" +
                                 "&redirect_uri=https://login.live.com/oauth20_desktop.srf" +
                                 "&refresh_token=" + oldRefreshToken;

            // A null parse result is treated as a failed refresh. An invalid_grant response has
            // already logged the user out inside GetTokens.
            var response = await GetTokens("https://login.live.com/oauth20_token.srf", requestBody);
            if (response == null)
            {
                throw new GameLibraryException(GameLibraryExceptionType.RefreshTokenFaild);
            }

            try
            {
                // GetTokens runs before this wait, because its invalid_grant path calls
                // LogOutAsync, which takes the same semaphore.
                await xboxAccountSemaphore.WaitAsync();
                authenticationData = new AuthenticationResponse
                {
                    AccessToken = response.AccessToken,
                    RefreshToken = response.RefreshToken,
                    ExpiresIn = response.ExpiresIn
                };

                await dataProtectionStorage.WriteAsync("NordaDex.Xbox", authenticationData.RefreshToken);

            }
            finally
            {
                xboxAccountSemaphore.Release();
            }
        }

        private async Task<AuthorizationResponse> GetAuthorizationData()
        {
            // The XSTS token is reused until its NotAfter time passes. The user token exchange
            // below is skipped while the cache is valid.
            if (authorizationData != null && authorizationData.NotAfter > DateTime.UtcNow)
            {
                return authorizationData;
            }
            Dictionary<string, string> reqHeader = new Dictionary<string, string>
            {
                { "x-xbl-contract-version", "1" }
            };

            var userResult = AuthenticationRequest.Default;
            // The Microsoft account access token from RefreshToken is sent as the RPS ticket. This
            // method therefore must run after RefreshToken has filled AccessToken.
            userResult.Properties.RpsTicket = "d=#" + authenticationData.AccessToken;

            // Both requests use contract version 1, unlike the titlehub and inbox calls, which use
            // 2.
            var userAuthenticationResults = await httpClient.PostAsync<AuthorizationResponse, AuthenticationRequest>(new Uri("https://user.auth.xboxlive.com/user/authenticate"),
                    userResult, reqHeader, false);

            if (String.IsNullOrEmpty(userAuthenticationResults?.Token))
            {
                throw new GameLibraryException(GameLibraryExceptionType.RefreshTokenFaild);
            }

            // The user token from the first step is exchanged for the XSTS token whose claims
            // carry the xid and uhs used in later requests.
            AuthorizationRequest request = AuthorizationRequest.Default;
            request.Properties.UserTokens = new List<String> { userAuthenticationResults.Token };
            authorizationData = await httpClient.PostAsync<AuthorizationResponse, AuthorizationRequest>(new Uri("https://xsts.auth.xboxlive.com/xsts/authorize"),
                    request, reqHeader, false);

            // A response without xui claims still replaces authorizationData. Callers never index
            // into it, because this throws instead.
            if (authorizationData?.DisplayClaims?.xui?.Count > 0)
            {
                return authorizationData;
            }
            else
            {
                throw new GameLibraryException(GameLibraryExceptionType.RefreshTokenFaild);
            }
        }

        private async Task<string> GetRefreshToken()
        {
            // The outer check skips the semaphore in the common case. The inner check repeats it
            // under the lock so that only one caller reads storage.
            if (string.IsNullOrEmpty(authenticationData?.RefreshToken) && !readTokenOnlyOnce)
            {
                try
                {
                    await xboxAccountSemaphore.WaitAsync();
                    // The loaded value may be null or empty when nothing is stored.
                    // readTokenOnlyOnce still stops another read.
                    if (string.IsNullOrEmpty(authenticationData?.RefreshToken) && !readTokenOnlyOnce)
                    {
                        readTokenOnlyOnce = true;
                        authenticationData = new AuthenticationResponse { RefreshToken = await dataProtectionStorage.ReadAsync<string>("NordaDex.Xbox") };
                    }
                }
                finally
                {
                    xboxAccountSemaphore.Release();
                }
            }
            return authenticationData?.RefreshToken;
        }

        private async Task<AuthenticationResponse> GetTokens(String uri, String body)
        {
            try
            {
                // The body is written as form-encoded text, and the JSON response is parsed into
                // AuthenticationResponse.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;

                using (Stream requestStream = await request.GetRequestStreamAsync())
                {
                    StreamWriter writer = new StreamWriter(requestStream);
                    await writer.WriteAsync(body);
                    writer.Close();
                }

                using (WebResponse response = await request.GetResponseAsync())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(responseStream);
                        String result = await reader.ReadToEndAsync();
                        reader.Close();
                        return JsonConvert.DeserializeObject<AuthenticationResponse>(result);
                    }
                }
            }
            catch (WebException exception)
            {
                // For a WebException carrying an HTTP response, the error body is read to tell a
                // revoked or expired grant apart from other failures.
                HttpWebResponse webResponse = (HttpWebResponse)exception.Response;

                if (webResponse != null)
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(responseStream);
                        String result = await reader.ReadToEndAsync();
                        reader.Close();
                        // An invalid_grant error means the stored refresh token is no longer
                        // usable. The user is logged out and must sign in again.
                        if (result.Contains("invalid_grant"))
                        {
                            await LogOutAsync();
                            throw new GameLibraryException(GameLibraryExceptionType.UserNotLogin);
                        }
                    }
                }

                // Every other web failure, including one with no response, is reported as a
                // refresh failure. Exceptions that are not WebException propagate unchanged.
                throw new GameLibraryException(GameLibraryExceptionType.RefreshTokenFaild);
            }
        }

        private Dictionary<string, string> ParseFragment(string queryString, char[] delimiters)
        {
            Dictionary<string, string> nameValueDict = new Dictionary<string, string>();

            // Empty segments from adjacent delimiters or a leading '?' are dropped before
            // splitting on '='.
            string[] nameValuePairs = queryString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            foreach (var nameValuePair in nameValuePairs)
            {
                string[] wholeValue = nameValuePair.Split(new char[] { '=' });
                // Only the part between the first and second '=' becomes the value. "a=b=c" stores
                // "b" under "a".
                nameValueDict.Add(wholeValue[0], wholeValue[1]);
            }

            return nameValueDict;
        }

        private GameMetadata ConvertToGameMetadata(GameProduct product)
        {
            // The package family name becomes the Id, so Game Pass entries can line up with
            // titlehub entries that share that id. Only the first localized property set supplies
            // title, images and developer.
            var metadata = new GameMetadata
            {
                Id = product.PackageProperties?.PackageFamilyName,
                Type = "Game",
                Name = product.LocalizedProperties?.FirstOrDefault()?.ProductTitle,
                Devices = new List<string> { "PC" },
            };

            var images = new List<GameImages>();
            if (product.LocalizedProperties?.FirstOrDefault()?.Images?.Count > 0)
            {
                foreach (var image in product.LocalizedProperties.FirstOrDefault().Images)
                {
                    if (!string.IsNullOrEmpty(image.Uri) && image.Uri.StartsWith("//"))
                    {
                        image.Uri = "https:" + image.Uri;
                    }
                    images.Add(new GameImages { Url = image.Uri, Type = image.ImagePurpose });
                }
            }

            metadata.Images = images;
            metadata.DisplayImage = GetGameBackground(images);

            // Genres come from Categories when present. Otherwise they form a one-item list
            // holding Category, which may itself be null.
            metadata.Detail = new Detail
            {
                DeveloperName = product.LocalizedProperties?.FirstOrDefault()?.DeveloperName,
                Products = new List<Product> { new Product { Id = product.ProductId } },
                Genres = product.PackageProperties?.Categories ?? new List<string> { product.PackageProperties?.Category }
            };
            return metadata;
        }

        private string GetGameBackground(List<GameImages> images)
        {
            if (!(images?.Count > 0))
            {
                return string.Empty;
            }

            // Background priority is SuperHeroArt, then TitledHeroArt, then Screenshot, taking the
            // first image of each type in list order. An empty string means none matched.
            var image = images.FirstOrDefault(p => p.Type == "SuperHeroArt");
            if (image != null)
            {
                return image.Url;
            }

            image = images.FirstOrDefault(p => p.Type == "TitledHeroArt");
            if (image != null)
            {
                return image.Url;
            }

            image = images.FirstOrDefault(p => p.Type == "Screenshot");
            if (image != null)
            {
                return image.Url;
            }

            return string.Empty;
        }
    }
}
