/*
 * Holds the last play time, and it is nullable so a null lastTimePlayed deserializes without
 * error.
 */
using System;
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    public class MetadataHistory
    {
        [JsonProperty("lastTimePlayed")]
        public DateTime? LastTimePlayed { get; set; }
    }
}
