/*
 * Fetches a list of the 15 most launched games from a ranking service that requires a registered
 * API key, either globally or for the current region. GetAsync calls GetGameRankInfo, which loads
 * a cached key from protected storage once and tries the request. When the key is missing or the
 * reply is Unauthorized, it registers a new key and retries once. Registration derives the key
 * through a proof-of-work search over SHA-512 hashes, posts it, then stores it with the user and
 * device ids. The shared authInfo is read and written under a one-slot semaphore, and failures are
 * returned as an unsuccessful GameLibraryResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NordaDex.Core.Device;
using NordaDex.Core.GameLibrary;
using NordaDex.Core.Http;
using NordaDex.Core.Logging;
using NordaDex.Core.Storage;
using System.Text;
using System.Globalization;


namespace NordaDex.Model
{
    public class GameRankProvider : IGameRankProvider
    {
        private const string UPE_AGENT_ID = "<UPE_AGENT_ID>";
        private const string UPE_SHARED_KEY = "<UPE_SHARED_KEY>";
        private const string UPE_API_DATA = "upeData";
        private const string REGISTER_DEVICE_URL = "https://ranking-service.example/upe/auth/registerDevice";
        private const string UPE_BASE_URL = "https://ranking-service.example/upe/nordadex/api/v1";
        /// <summary>
        /// Number of entries requested in each ranking list, sent as listSize.
        /// </summary>
        private const int RANK_SIZE = 15;

        private readonly IDevice device;
        private readonly IDataProtectionStorage dataProtection;
        private readonly IHttpClient httpClient;
        /// <summary>
        /// Cached key and ids; null until loaded from storage or set by a successful registration.
        /// </summary>
        private UPEAuthInfo authInfo;
        /// <summary>
        /// Set once the first storage read returns, even when it found nothing, so later calls
        /// don't read storage again.
        /// </summary>
        private bool readCachedFileOnce = false;

        /// <summary>
        /// Serializes access to authInfo and readCachedFileOnce; each holder releases it in a
        /// finally block.
        /// </summary>
        private System.Threading.SemaphoreSlim upeAuthSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        public GameRankProvider(IDevice device, IDataProtectionStorage dataProtection, IHttpClient httpClient)
        {
            this.device = device;
            this.dataProtection = dataProtection;
            this.httpClient = httpClient;
        }

        #region Public Methods
        public async Task<GameLibraryResponse<IEnumerable<GameRankInfo>>> GetAsync(bool isGlobal)
        {
            GameLibraryExceptionType err = GameLibraryExceptionType.Unknown;

            try
            {
                var ranks = await GetGameRankInfo(isGlobal);
                return new GameLibraryResponse<IEnumerable<GameRankInfo>>()
                {
                    Success = true,
                    Data = ranks.Select(rankInfo =>
                    {
                        // ToList runs this projection here, so every library name is lowercased in
                        // place once, before the response is returned.
                        rankInfo.Libraries.ForEach(library => library.LibraryName = library.LibraryName.ToLowerInvariant());

                        return rankInfo;
                    }).ToList()
                };
            }
            catch (CustomHttpException e)
            {
                // An Unauthorized reply that still occurs after the re-registration retry in
                // GetGameRankInfo is reported as Forbidden; every other HTTP error is reported as
                // Timeout.
                if (e.StatusCode == HttpStatusCode.Unauthorized)
                {
                    err = GameLibraryExceptionType.Forbidden;
                }
                else
                {
                    err = GameLibraryExceptionType.Timeout;
                }
            }
            catch (GameLibraryException e)
            {
                err = e.Reason;
            }
            catch (Exception e)
            {
                // Any other exception is logged and reported with the initial Unknown reason.
                Logger.Exception("Get Top Games failed.", e);
            }

            return new GameLibraryResponse<IEnumerable<GameRankInfo>>()
            {
                Success = false,
                FailureReason = err.ToString()
            };
        }
        #endregion

        #region Private Methods
        private Uri GetUPERankUri(bool isGlobal)
        {
            if (!isGlobal)
            {
                // The regional list adds the current region group as the region query parameter;
                // the global list omits it.
                return new Uri(string.Format("{0}/topLaunchedGamesByRegion?listSize={1}&region={2}", UPE_BASE_URL, RANK_SIZE, CountryRegionMap.GetCurrentGroupsRegion()));
            }
            else
            {
                return new Uri(string.Format("{0}/topLaunchedGames?listSize={1}", UPE_BASE_URL, RANK_SIZE));
            }
        }

        private async Task<IEnumerable<GameRankInfo>> GetGameRankInfo(bool isGlobal)
        {
            var upeTopGamesApi = GetUPERankUri(isGlobal);
            IEnumerable<GameRankInfo> result = null;
            // Stays true when no usable key is cached or when the cached key was rejected, which
            // sends control to registration below.
            bool registerUPEAPIKey = true;
            if (await LoadAuthInfo())
            {
                try
                {
                    result = await GetGameRankFromUPE(upeTopGamesApi);
                    registerUPEAPIKey = false;
                }
                catch (CustomHttpException e)
                {
                    //When HttpStatusCode is Unauthorized, register APIKey first then get GameRank again.
                    if (e.StatusCode != HttpStatusCode.Unauthorized)
                    {
                        // HTTP errors other than Unauthorized go straight to GetAsync without
                        // re-registering.
                        throw e;
                    }
                }
            }

            if (registerUPEAPIKey)
            {
                await RegisterUPEAPIKey();
                // There is only one retry: a second failure here propagates to GetAsync.
                result = await GetGameRankFromUPE(upeTopGamesApi);
            }
            return result;
        }

        private async Task<IEnumerable<GameRankInfo>> GetGameRankFromUPE(Uri uri)
        {
            Dictionary<string, Dictionary<string, string>> body = null;
            try
            {
                // Only the authInfo snapshot is taken under the lock; the POST below runs outside
                // it, so a slow request doesn't hold up other callers.
                await upeAuthSemaphore.WaitAsync();
                body = new Dictionary<string, Dictionary<string, string>>()
                {
                    {
                        "identity" ,
                        new Dictionary<string, string>()
                        {
                            {"anonUserId", authInfo.UserId},
                            {"anonDeviceId", authInfo.DeviceId},
                            {"clientAgentId", UPE_AGENT_ID},
                            {"APIKey", authInfo.APIKey }
                        }
                    }
                };
            }
            finally
            {
                upeAuthSemaphore.Release();
            }
            var response = await httpClient.PostAsync<GameRank, Dictionary<string, Dictionary<string, string>>>(uri, body);
            return response.Data;
        }

        private async Task<bool> LoadAuthInfo()
        {
            //Read authInfo from local cache file once when open NordaDex.
            if (authInfo == null && readCachedFileOnce == false)
            {
                try
                {
                    await upeAuthSemaphore.WaitAsync();
                    // Checked again after acquiring the semaphore, because another caller may have
                    // loaded the cache while this one waited.
                    if (authInfo == null && readCachedFileOnce == false)
                    {
                        authInfo = await dataProtection.ReadAsync<UPEAuthInfo>(UPE_API_DATA);
                        readCachedFileOnce = true;
                    }
                }
                finally
                {
                    upeAuthSemaphore.Release();
                }
            }

            // True only when a non-empty key is present, whether it came from the cache or from an
            // earlier registration.
            return !string.IsNullOrEmpty(authInfo?.APIKey);
        }

        private async Task RegisterUPEAPIKey()
        {
            var deviceId = device.DeviceId;
            var userId = authInfo?.UserId;

            // Reuses the stored user id so the identity stays the same across re-registrations; a
            // new GUID is made only when none exists.
            if (string.IsNullOrEmpty(userId))
            {
                userId = Guid.NewGuid().ToString();
            }

            var register = await CalculateUPEAPIKey(deviceId, userId);

            // A null result means the key calculation threw. In that case nothing is posted or
            // stored, and authInfo stays as it was.
            if (register?.Count > 0)
            {
                var body = new Dictionary<string, Dictionary<string, string>>()
                {
                   { "registration", register },
                   {
                        "identity" ,
                        new Dictionary<string, string>()
                        {
                            {"anonUserId", userId},
                            {"anonDeviceId", deviceId},
                            {"clientAgentId", UPE_AGENT_ID},
                        }
                    }
                };
                // The reply body is not used; if the post throws, the new key is not saved.
                await httpClient.PostAsync<string, Dictionary<string, Dictionary<string, string>>>(new Uri(REGISTER_DEVICE_URL), body);

                
                try
                {
                    await upeAuthSemaphore.WaitAsync();
                    if (authInfo == null)
                    {
                        authInfo = new UPEAuthInfo();
                    }
                    // The key is stored only after the registration post completes, and it is
                    // persisted under the same storage name that LoadAuthInfo reads.
                    authInfo.APIKey = register["ApiKey"];
                    authInfo.UserId = userId;
                    authInfo.DeviceId = deviceId;

                    await dataProtection.WriteAsync<UPEAuthInfo>(UPE_API_DATA, authInfo);
                }
                finally
                {
                    upeAuthSemaphore.Release();
                }
            }
        }

        private Task<Dictionary<string, string>> CalculateUPEAPIKey(string deviceId, string userId)
        {

            return Task.Run(() =>
            {
                // Compact UTC stamp with a literal T and Z. It is formatted with a fixed culture
                // so its digits and calendar don't follow the user's locale.
                var timeStamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", new CultureInfo("en"));
                var apiKey = string.Empty;
                var cnonce = new byte[0];

                try
                {
                    byte[] hashToFind = null;
                    ulong counter = 0;
                    bool searching = true;
                    // The hash input is the shared key, timestamp, user id, device id and agent id
                    // concatenated, followed by the counter bytes.
                    var prefix = UPE_SHARED_KEY + timeStamp + userId + deviceId + UPE_AGENT_ID;

                    var prefixBuffer = Encoding.UTF8.GetBytes(prefix);

                    SHA512 sha = new SHA512CryptoServiceProvider();
                    //this can take a few seconds
                    while (searching)
                    {
                        //counter
                        byte[] counterbuf = cnonce = BitConverter.GetBytes(++counter);

                        //join prefix with cnoce
                        byte[] buffer = new byte[prefixBuffer.Length + counterbuf.Length];

                        // The buffer holds the prefix bytes, then the 8 bytes of the ulong counter
                        // in machine byte order; the counter starts at 1.
                        Buffer.BlockCopy(prefixBuffer, 0, buffer, 0, prefixBuffer.Length);
                        Buffer.BlockCopy(counterbuf, 0, buffer, prefixBuffer.Length, counterbuf.Length);

                        hashToFind = sha.ComputeHash(buffer);

                        if (hashToFind != null)
                        {
                            // The search stops at the first hash whose first 18 bits are zero:
                            // bytes 0 and 1 are zero and the top two bits of byte 2 (mask 0xC0)
                            // are clear. That takes about 2^18, roughly 262,000, attempts on
                            // average.
                            searching = (hashToFind[0] != 0 || hashToFind[1] != 0 || (hashToFind[2] & 0xC0) != 0);
                        }
                    }

                    //convert the hash byte to string
                    foreach (byte hash in hashToFind)
                    {
                        // The key is the full 64-byte hash written as 128 lowercase hex
                        // characters.
                        apiKey += string.Format("{0:x2}", hash);
                    }

                    sha.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Exception("Calculate APIKey failed.", e);
                    // Null tells RegisterUPEAPIKey to skip registration.
                    return null;
                }

                // cnonce is sent as uppercase hex without dashes; for example, counter 1 on a
                // little-endian machine gives 0100000000000000.
                return new Dictionary<string, string>
                {
                    {"timeStamp", timeStamp},
                    {"cnonce", BitConverter.ToString(cnonce).Replace("-", "")},
                    {"ApiKey", apiKey}
                };
            });
        }
        #endregion
    }
}
