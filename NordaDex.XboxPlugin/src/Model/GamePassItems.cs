/*
 * The JSON items array of a reply is read into NotificationItems, and each entry keeps only its
 * SubscriptionCategory.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    public class GamePassResponse
    {
        [JsonProperty("items")]
        public List<Notifications> NotificationItems { get; set; }
    }

    public class Notifications
    {
        public string SubscriptionCategory { get; set; }
    }
}
