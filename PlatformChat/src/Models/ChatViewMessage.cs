/*
 * Display model for one chat message: author, formatted date and text, edit flag, update time and
 * update count, with a nullable message id.
 */
using System;
using Xamarin.Forms;

namespace PlatformChat.Models
{
    public class ChatViewMessage
    {
        public long? ChatMessageId { get; set; }

        public User.User Author { get; set; }

        public FormattedString CreatedDateTime { get; set; }

        public FormattedString Text { get; set; }

        public bool Edited { get; set; }

        public DateTime UpdatedDateTime { get; set; }

        public long UpdatedCount { get; set; }
    }
}
