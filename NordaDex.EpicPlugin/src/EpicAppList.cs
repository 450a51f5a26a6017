/*
 * Deserializes a JSON object's "records" array into a list of EpicAppInfo entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NordaDex.EpicPlugin
{
    public class EpicAppList
    {
        [JsonProperty("records")]
        public List<EpicAppInfo> Apps { get; set; }
    }
}
