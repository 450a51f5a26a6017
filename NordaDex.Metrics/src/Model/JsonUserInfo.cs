/*
 * Data contract for the user block: three string identifiers written under u_ prefixed names.
 */
using System;
using System.Runtime.Serialization;

namespace NordaDex.Metrics.Model
{
    [Serializable]
    [DataContract]
    internal sealed class JsonUserInfo
    {
        [DataMember(Name = "u_uid")]
        public string UserId { get; set; }

        [DataMember(Name = "u_lid")]
        public string EvritraId { get; set; }

        [DataMember(Name = "u_sid")]
        public string SessionId { get; set; }
    }
}
