/*
 * Data shapes for a JSON ranking response read with Newtonsoft.Json: a GameRank envelope with a
 * code, a message and a list of ranked entries, each carrying its libraries and metadata.
 * JsonProperty attributes map the lowercase JSON keys onto these properties.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NordaDex.Model
{
    /// <summary>
    /// Outer envelope of the response; Data holds the ranked entries and stays null if the key is
    /// missing from the JSON.
    /// </summary>
    public class GameRank
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("data")]
        public List<GameRankInfo> Data { get; set; }
    }

    public class GameRankInfo
    {
        [JsonProperty("rankPosition")]
        public int RankPosition { get; set; }

        /// <summary>
        /// The JSON key "appName" is stored in Name, so the property and key names differ.
        /// </summary>
        [JsonProperty("appName")]
        public string Name { get; set; }

        [JsonProperty("launchesCount")]
        public int LaunchesCount { get; set; }

        /// <summary>
        /// Both dates stay as the raw JSON strings; nothing here parses them.
        /// </summary>
        [JsonProperty("beginDate")]
        public string BeginDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        [JsonProperty("regionKey")]
        public string RegionKey { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        /// <summary>
        /// Each element pairs a library name with the game id used in that library.
        /// </summary>
        [JsonProperty("libraries")]
        public List<GameRankLibrary> Libraries { get; set; }

        [JsonProperty("metadata")]
        public GameRankMetadata Metadata { get; set; }
    }

    public class GameRankLibrary
    {
        [JsonProperty("gameId")]
        public string GameId { get; set; }

        [JsonProperty("libraryName")]
        public string LibraryName { get; set; }
    }

    public class GameRankMetadata
    {
        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        [JsonProperty("releaseDate")]
        public string ReleaseDate { get; set; }

        [JsonProperty("genres")]
        public List<string> Genres { get; set; }

        [JsonProperty("ratings")]
        public List<GameRankRatings> Ratings { get; set; }

        [JsonProperty("pictures")]
        public List<GameRankPictures> Pictures { get; set; }
    }

    public class GameRankRatings
    {
        [JsonProperty("rating")]
        public string Rating { get; set; }

        [JsonProperty("reviewer")]
        public string Reviewer { get; set; }
    }

    public class GameRankPictures
    {
        /// <summary>
        /// Both picture fields are kept as strings exactly as given in the JSON.
        /// </summary>
        [JsonProperty("pictureType")]
        public string PictureType { get; set; }

        [JsonProperty("href")]
        public string Href { get; set; }
    }
}
