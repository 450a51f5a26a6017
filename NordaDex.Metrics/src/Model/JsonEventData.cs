/*
 * Data contract for one entry of the payload's events array; count, priority and both times are
 * carried as strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NordaDex.Metrics.Model
{
    [Serializable]
    [DataContract]
    internal sealed class JsonEventData
    {
        [DataMember(Name = "e_name")]
        public string Name { get; set; }

        [DataMember(Name = "e_cat")]
        public string Category { get; set; }

        [DataMember(Name = "e_subcat")]
        public string SubCategory{ get; set; }

        [DataMember(Name = "e_cnt")]
        public string Count { get; set; }

        [DataMember(Name = "e_prty")]
        public string Priority { get; set; }

        [DataMember(Name = "e_time")]
        public string Time { get; set; }

        [DataMember(Name = "e_endtime")]
        public string Endtime { get; set; }

        /// <summary>
        /// Free-form event parameters; the simple dictionary format in JsonSerializer writes them
        /// as one plain JSON object.
        /// </summary>
        [DataMember(Name = "e_data")]
        public Dictionary<string, string> Data { get; set; }
    }
}
