using Newtonsoft.Json;

namespace PlatformChat.Models.EventBus
{
    /// <summary>
    /// Socket envelope: Type is one of EventBusMessageType and Message the model as a JSON string.
    /// </summary>
    public class EventBusMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
