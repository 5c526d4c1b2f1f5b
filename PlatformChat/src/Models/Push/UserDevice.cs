/*
 * Device record mapped to camelCase JSON keys; NotificationRegistrationService posts it, and skips
 * the post when DeviceToken is null or blank.
 */
using Newtonsoft.Json;

namespace PlatformChat.Models.Push
{
    public class UserDevice
    {
        [JsonProperty("deviceIdentifier")]
        public string DeviceIdentifier { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("deviceToken")]
        public string DeviceToken { get; set; }

        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }
    }
}
