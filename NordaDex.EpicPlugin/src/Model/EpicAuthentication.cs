using System;
using Newtonsoft.Json;

namespace NordaDex.EpicPlugin.Model
{
    /// <summary>
    /// The account service's OAuth token answer, kept in protected storage.
    /// </summary>
    public class EpicAuthentication
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_at")]
        public DateTime ExpiresAt { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("account_id")]
        public string AccountId { get; set; }
    }
}
