/*
 * Holds an API key, a user id and a device id as settable strings.
 */
namespace NordaDex.Model
{
    public class UPEAuthInfo
    {
        public string APIKey { get; set; }

        public string UserId { get; set; }

        public string DeviceId { get; set; }
    }
}
