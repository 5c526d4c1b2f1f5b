/*
 * Constant tags that name event-bus message kinds: new and updated chats and chat messages, plus
 * notification count and toggle updates.
 */
namespace PlatformChat.Models.EventBus
{
    public static class EventBusMessageType
    {
        public const string Chat = "chat";
        public const string UpdateChat = "update_chat";
        public const string ChatMessage = "chat_message";
        public const string UpdateChatMessage = "update_chat_message";
        public const string UpdateNotificationCount = "update_notification_count";
        public const string UpdateNotificationToggle = "update_notification_toggle";
    }
}
