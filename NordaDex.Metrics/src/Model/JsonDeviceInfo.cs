/*
 * Data contract for the device block of the payload; each member is a string written under a short
 * d_ prefixed name.
 */
using System;
using System.Runtime.Serialization;

namespace NordaDex.Metrics.Model
{
    [Serializable]
    [DataContract]
    internal sealed class JsonDeviceInfo
    {
        [DataMember(Name = "d_os")]
        public string OS { get; set; }

        [DataMember(Name = "d_osver")]
        public string OSVersion { get; set; }

        [DataMember(Name = "d_lang")]
        public string Language { get; set; }

        [DataMember(Name = "d_geo")]
        public string Geo { get; set; }

        [DataMember(Name = "d_brand")]
        public string Brand { get; set; }

        [DataMember(Name = "d_subbrand")]
        public string SubBrand { get; set; }

        [DataMember(Name = "d_fam")]
        public string Family { get; set; }

        [DataMember(Name = "d_mtm")]
        public string Mtm { get; set; }

        [DataMember(Name = "d_id")]
        public string Id { get; set; }

        /// <summary>
        /// Held as text, so its format is whatever the caller puts in; the serializer writes it
        /// unchanged.
        /// </summary>
        [DataMember(Name = "d_time")]
        public string Time { get; set; }
    }
}
