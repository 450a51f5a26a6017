using Newtonsoft.Json;

namespace NordaDex.SteamPlugin.Model
{
    /// <summary>
    /// One entry of the rgGames array on a Steam profile's games page.
    /// </summary>
    public class SteamAppInfo
    {
        [JsonProperty("appid")]
        public long AppId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("logo")]
        public string Logo { get; set; }

        /// <summary>Hours played in all, as the page gives them ("12.5"); absent when never played.</summary>
        [JsonProperty("hours_forever")]
        public string HoursForever { get; set; }

        /// <summary>Unix time of the last play; absent or 0 when never played.</summary>
        [JsonProperty("last_played")]
        public long? LastPlayed { get; set; }

        public bool Owned { get; set; }
    }
}
