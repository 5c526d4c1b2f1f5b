using Newtonsoft.Json;
using PlatformChat.Models.Chat.Participant;

namespace PlatformChat.Models.Chat.Message.Recipient
{
    /// <summary>
    /// A participant a message is addressed to; Mention marks an @mention in the body.
    /// </summary>
    public class ChatMessageRecipient
    {
        [JsonProperty("chatParticipantId")]
        public long? ChatParticipantId { get; set; }

        [JsonProperty("chatParticipant")]
        public ChatParticipant ChatParticipant { get; set; }

        [JsonProperty("mention")]
        public bool Mention { get; set; }
    }
}
