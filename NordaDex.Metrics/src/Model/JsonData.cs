/*
 * Root data contract of the payload: SDK version, the device, user and app blocks, and the events
 * array, each written under its DataMember name.
 */
using System;
using System.Runtime.Serialization;

namespace NordaDex.Metrics.Model
{
    [Serializable]
    [DataContract]
    internal sealed class JsonData
    {
        [DataMember(Name = "sdk_ver")]
        public string SDKVersion { get; set; }

        [DataMember(Name = "device_info")]
        public JsonDeviceInfo DeviceInfo { get; set; }

        [DataMember(Name = "user_info")]
        public JsonUserInfo UserInfo { get; set; }

        [DataMember(Name = "app_info")]
        public JsonAppData AppInfo { get; set; }

        [DataMember(Name = "events")]
        public JsonEventData[] Events { get; set; }
    }
}
