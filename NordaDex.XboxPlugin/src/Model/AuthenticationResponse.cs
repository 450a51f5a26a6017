/*
 * Maps the token answer's snake_case JSON fields to properties; a missing expires_in leaves
 * ExpiresIn at 0.
 */
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    /// <summary>
    /// The Microsoft account token endpoint's answer.
    /// </summary>
    public class AuthenticationResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
