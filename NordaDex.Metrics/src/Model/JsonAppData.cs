/*
 * Data contract for the application block of the JSON payload, mapping key, version, name and
 * channel to short field names such as a_key.
 */
using System;
using System.Runtime.Serialization;

namespace NordaDex.Metrics.Model
{
    [Serializable]
    [DataContract]
    internal sealed class JsonAppData
    {
        [DataMember(Name = "a_key")]
        public string AppKey { get; set; }

        [DataMember(Name = "a_ver")]
        public string AppVersion { get; set; }

        [DataMember(Name = "a_name")]
        public string AppName { get; set; }

        [DataMember(Name = "a_channel")]
        public string AppChannel { get; set; }
    }
}
