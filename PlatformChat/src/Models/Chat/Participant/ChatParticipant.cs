using Newtonsoft.Json;
using PlatformChat.Models.Base;

namespace PlatformChat.Models.Chat.Participant
{
    /// <summary>
    /// Notifications is this participant's own on/off flag for the chat.
    /// </summary>
    public class ChatParticipant : PlatformBase
    {
        [JsonProperty("chatId")]
        public long? ChatId { get; set; }

        [JsonProperty("userId")]
        public long UserId { get; set; }

        [JsonProperty("user")]
        public User.User User { get; set; }

        [JsonProperty("notifications")]
        public bool Notifications { get; set; }
    }
}
