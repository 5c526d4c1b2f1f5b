/*
 * A chat message as exchanged with the service in JSON; the inherited audit fields give its author
 * id and creation time. Mentions holds recipient entries, each naming a chat participant and
 * whether it was mentioned.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PlatformChat.Models.Base;
using PlatformChat.Models.Chat.Message.Recipient;

namespace PlatformChat.Models.Chat.Message
{
    /// <summary>
    /// CreatedId is the author's user id. Mentions appear in Body as &lt;at userId='1'&gt;Name&lt;/at&gt;.
    /// </summary>
    public class ChatMessage : PlatformBase
    {
        [JsonProperty("chatMessageId")]
        public long? ChatMessageId { get; set; }

        [JsonProperty("chatId")]
        public long? ChatId { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("mentions")]
        public IList<ChatMessageRecipient> Mentions { get; set; }

        [JsonProperty("edited")]
        public bool Edited { get; set; }

        [JsonProperty("updatedCount")]
        public long UpdatedCount { get; set; }
    }
}
