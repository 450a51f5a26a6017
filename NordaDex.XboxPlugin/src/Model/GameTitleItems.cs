/*
 * Deserialization targets for a title history reply: a titles array of metadata entries with name,
 * type, images, devices, play history and details. Every member is bound to a camelCase JSON key
 * through JsonProperty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    public class GameMetadataResponse
    {
        [JsonProperty("titles")]
        public List<GameMetadata> Metadatas { get; set; }
    }

    public class GameMetadata
    {
        /// <summary>
        /// Id is read from the pfn key, not from an id key.
        /// </summary>
        [JsonProperty("pfn")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayImage")]
        public string DisplayImage { get; set; }

        [JsonProperty("titleHistory")]
        public MetadataHistory HistoryData { get; set; }

        [JsonProperty("detail")]
        public Detail Detail { get; set; }

        [JsonProperty("devices")]
        public List<string> Devices { get; set; }

        [JsonProperty("images")]
        public List<GameImages> Images { get; set; }
    }


    public class GameImages
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class Detail
    {
        [JsonProperty("developerName")]
        public string DeveloperName { get; set; }

        /// <summary>
        /// Nullable, so a null releaseDate deserializes to null rather than raising an error as a
        /// plain DateTime would.
        /// </summary>
        [JsonProperty("releaseDate")]
        public DateTime? ReleaseDate { get; set; }

        [JsonProperty("genres")]
        public List<string> Genres { get; set; }

        /// <summary>
        /// The availabilities array is read into Product objects, each taking its Id from a
        /// ProductId key.
        /// </summary>
        [JsonProperty("availabilities")]
        public List<Product> Products { get; set; }
    }
}
