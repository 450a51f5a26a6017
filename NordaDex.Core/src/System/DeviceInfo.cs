/*
 * Plain data describing the host device's model, serial number and branding, returned by
 * IDevice.GetDeviceInfo.
 */
namespace NordaDex.Core.System
{
    public class DeviceInfo
    {
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string Brand { get; set; }
        public string Family { get; set; }
        public string Subbrand { get; set; }
    }
}
