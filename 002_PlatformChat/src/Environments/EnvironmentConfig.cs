using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    /// <summary>
    /// Holds the stage in use; its values match EnvironmentConfigProd. Members are const, so their
    /// values are copied into calling code at compile time and a change needs a rebuild of every
    /// caller.
    /// </summary>
    public static class EnvironmentConfig
    {
        public const APIEnvironment RalleroEnvironment = APIEnvironment.Prod;
        public const string ChatServiceBaseUrl = "https://prod.chathost.example/chat-service";
        public const string ChatServiceChatsBaseUrl = "https://prod.chathost.example/chat-service/api/messaging-service/chats";
        public const string ChatTenantServiceBaseUrl = "https://prod.chathost.example/chat-service/api/tenant-service/tenants";
        public const string ChatUserServiceBaseUrl = "https://prod.chathost.example/chat-service/api/authorization-service/users";
        public const string ChatPushRegisterBaseUrl = "https://prod.chathost.example/chat-service/api/messaging-service/notification/devices";
        /// <summary>
        /// Ends with a slash so a chat id can be appended directly.
        /// </summary>
        public const string ChatWebSocketBaseUrl = "wss://prod.chathost.example/chat-service/mobile-chat/chats/";
    }
}
