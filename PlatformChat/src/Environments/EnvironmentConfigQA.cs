using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    /// <summary>
    /// QA stage settings. This is the only stage class here that selects APIEnvironment.DEV, and the
    /// addresses use a separate dev host.
    /// </summary>
    public static class EnvironmentConfigQA
    {
        public const APIEnvironment RalleroEnvironment = APIEnvironment.DEV;
        public const string ChatServiceBaseUrl = "https://qa.chatdevhost.example/chat-service";
        public const string ChatServiceChatsBaseUrl = "https://qa.chatdevhost.example/chat-service/api/messaging-service/chats";
        public const string ChatUserServiceBaseUrl = "https://qa.chatdevhost.example/chat-service/api/authorization-service/users";
        public const string ChatTenantServiceBaseUrl = "https://qa.chatdevhost.example/chat-service/api/tenant-service/tenants";
        public const string ChatPushRegisterBaseUrl = "https://qa.chatdevhost.example/chat-service/api/messaging-service/notification/devices";
        /// <summary>
        /// Keep the trailing slash, as in the other stage classes, so socket paths are appended the
        /// same way.
        /// </summary>
        public const string ChatWebSocketBaseUrl = "wss://qa.chatdevhost.example/chat-service/mobile-chat/chats/";
    }
}
