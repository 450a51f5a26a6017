/*
 * Holds manifest data read by Newtonsoft.Json, with each member bound to the JSON key of the same
 * name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace NordaDex.EpicPlugin
{
    public class EpicManifest
    {
        /// <summary>
        /// This is a public field, not a property, and Json.NET binds it the same way.
        /// </summary>
        [JsonProperty("AppCategories")]
        public List<string> AppCategories;

        [JsonProperty("AppName")]
        public string AppName { get; set; }

        [JsonProperty("DisplayName")]
        public string DisplayName { get; set; }

        [JsonProperty("MainGameAppName")]
        public string MainGameAppName;
    }
}
