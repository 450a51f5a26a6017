/*
 * Identifies the host device and supplies its hardware description.
 */
namespace NordaDex.Core.Device
{
    public interface IDevice
    {
        string DeviceId { get; }

        NordaDex.Core.System.DeviceInfo GetDeviceInfo();
    }
}
