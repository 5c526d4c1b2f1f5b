using Newtonsoft.Json;

namespace PlatformChat.Models.Chat.Notification
{
    /// <summary>
    /// The caller's unread message count for one chat.
    /// </summary>
    public class ChatNotification
    {
        [JsonProperty("chatId")]
        public long ChatId { get; set; }

        [JsonProperty("chatNotificationCount")]
        public long ChatNotificationCount { get; set; }
    }
}
