/*
 * Compile-time constants for the production stage. EnvironmentConfig falls back to this same base
 * URL when CHAT_SERVICE_URL is unset, so its derived addresses then equal these.
 */
using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    public static class EnvironmentConfigProd
    {
        public const APIEnvironment RalleroEnvironment = APIEnvironment.PROD;
        public const string ChatServiceBaseUrl = "https://prod.chathost.example/chat-service";
        public const string ChatServiceChatsBaseUrl = "https://prod.chathost.example/chat-service/api/messaging-service/chats";
        public const string ChatTenantServiceBaseUrl = "https://prod.chathost.example/chat-service/api/tenant-service/tenants";
        public const string ChatUserServiceBaseUrl = "https://prod.chathost.example/chat-service/api/authorization-service/users";
        public const string ChatPushRegisterBaseUrl = "https://prod.chathost.example/chat-service/api/messaging-service/notification/devices";
        public const string ChatWebSocketBaseUrl = "wss://prod.chathost.example/chat-service/mobile-chat/chats/";
    }
}
