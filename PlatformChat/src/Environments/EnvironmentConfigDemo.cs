/*
 * Fixed addresses and API stage for the demo chat host. Each path repeats the demo base URL with
 * the same suffixes that EnvironmentConfig appends to its own base.
 */
using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    public static class EnvironmentConfigDemo
    {
        /// <summary>
        /// Selects PROD, as the prod and UAT stage classes do; only QA selects DEV.
        /// </summary>
        public const APIEnvironment RalleroEnvironment = APIEnvironment.PROD;
        public const string ChatServiceBaseUrl = "https://demo.chathost.example/chat-service";
        public const string ChatServiceChatsBaseUrl = "https://demo.chathost.example/chat-service/api/messaging-service/chats";
        public const string ChatTenantServiceBaseUrl = "https://demo.chathost.example/chat-service/api/tenant-service/tenants";
        public const string ChatUserServiceBaseUrl = "https://demo.chathost.example/chat-service/api/authorization-service/users";
        /// <summary>
        /// Changing ChatServiceBaseUrl does not update these literals, because each one repeats the
        /// host by hand.
        /// </summary>
        public const string ChatPushRegisterBaseUrl = "https://demo.chathost.example/chat-service/api/messaging-service/notification/devices";
        /// <summary>
        /// The trailing slash is part of the contract, so callers append only the user's socket path.
        /// </summary>
        public const string ChatWebSocketBaseUrl = "wss://demo.chathost.example/chat-service/mobile-chat/chats/";
    }
}
