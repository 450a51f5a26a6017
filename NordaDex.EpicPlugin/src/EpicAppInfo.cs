/*
 * Holds one app record read with Newtonsoft.Json, where some JSON keys map onto differently named
 * properties, such as artifactId onto AppName and sandboxName onto Title.
 */
using Newtonsoft.Json;
namespace NordaDex.EpicPlugin
{
    public class EpicAppInfo
    {
        [JsonProperty("accountId")]
        public string AccountId { get; set; }

        [JsonProperty("artifactId")]
        public string AppName { get; set; }

        [JsonProperty("totalTime")]
        public long TotalTime { get; set; }

        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        [JsonProperty("catalogItemId")]
        public string Id { get; set; }

        [JsonProperty("sandboxName")]
        public string Title { get; set; }
        /// <summary>
        /// With no attribute, Json.NET binds these two by their own property names.
        /// </summary>
        public string InstallLocation { get; set; }
        public bool Owned { get; set; }
    }
}
