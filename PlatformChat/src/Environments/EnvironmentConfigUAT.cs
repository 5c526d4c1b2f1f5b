/*
 * Constants for the UAT stage on its own host, with the same service paths as the other stage
 * classes. It still selects APIEnvironment.PROD.
 */
using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    public static class EnvironmentConfigUAT
    {
        public const APIEnvironment RalleroEnvironment = APIEnvironment.PROD;
        public const string ChatServiceBaseUrl = "https://uat.chathost.example/chat-service";
        public const string ChatServiceChatsBaseUrl = "https://uat.chathost.example/chat-service/api/messaging-service/chats";
        public const string ChatUserServiceBaseUrl = "https://uat.chathost.example/chat-service/api/authorization-service/users";
        public const string ChatTenantServiceBaseUrl = "https://uat.chathost.example/chat-service/api/tenant-service/tenants";
        public const string ChatPushRegisterBaseUrl = "https://uat.chathost.example/chat-service/api/messaging-service/notification/devices";
        /// <summary>
        /// The trailing slash lets callers append the user's socket path directly, as with the
        /// other stages.
        /// </summary>
        public const string ChatWebSocketBaseUrl = "wss://uat.chathost.example/chat-service/mobile-chat/chats/";
    }
}
