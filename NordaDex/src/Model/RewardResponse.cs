/*
 * Deserialization shape for a reward list: the JSON "Results" array maps to RewardInfos, each a
 * RewardInfo plus an ActionLink.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NordaDex.Model
{
    public class RewardResponse
    {
        [JsonProperty("Results")]
        public List<RewardContent> RewardInfos { get; set; }
    }

    public class RewardContent : RewardInfo
    {
        public string ActionLink { get; set; }
    }
}
