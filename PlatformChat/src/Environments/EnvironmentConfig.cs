using System;
using Rallero.SDK.DCS2.Core.Models;

namespace PlatformChat.Environments
{
    /// <summary>
    /// Holds the stage in use; its values match EnvironmentConfigProd unless the CHAT_SERVICE_URL
    /// setting replaces ChatServiceBaseUrl, from which the other addresses derive.
    /// </summary>
    public static class EnvironmentConfig
    {
        public const APIEnvironment RalleroEnvironment = APIEnvironment.PROD;
        public static readonly string ChatServiceBaseUrl = Environment.GetEnvironmentVariable("CHAT_SERVICE_URL") ?? "https://prod.chathost.example/chat-service";
        public static readonly string ChatServiceChatsBaseUrl = ChatServiceBaseUrl + "/api/messaging-service/chats";
        public static readonly string ChatTenantServiceBaseUrl = ChatServiceBaseUrl + "/api/tenant-service/tenants";
        public static readonly string ChatUserServiceBaseUrl = ChatServiceBaseUrl + "/api/authorization-service/users";
        public static readonly string ChatPushRegisterBaseUrl = ChatServiceBaseUrl + "/api/messaging-service/notification/devices";
        /// <summary>
        /// Ends with a slash so the user's socket path can be appended directly; ws:// over http://, wss:// over https://.
        /// </summary>
        public static readonly string ChatWebSocketBaseUrl = "ws" + ChatServiceBaseUrl.Substring(4) + "/mobile-chat/chats/";
    }
}
