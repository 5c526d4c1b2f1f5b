/*
 * Fetches the signed-in user's per-chat notification entries, counts them, marks a chat as read
 * and switches a chat's notifications on or off. Each call sets the bearer token from
 * App.AuthService on the instance's HttpClient before sending. The read turns any non-200 answer
 * or exception into an empty list. The two PUT calls report true only when the service answers 204
 * No Content.
 */
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Notification;
using PlatformChat.Utility;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class ChatNotificationService : AuthorizationService
    {
        #region get
        public async Task<IList<ChatNotification>> GetChatNotifications(ChatType? chatType)
        {
            // build request url
            string typeFilter = "";
            if (chatType != null)
            {
                // The wire spelling goes into the query, e.g. "?chatType=CONVERSATION"; null omits
                // the filter and asks for all types.
                typeFilter = "?chatType=" + chatType.ToString().ToUpperInvariant();
            }
            // The URL is built on ChatServiceBaseUrl rather than ChatServiceChatsBaseUrl, so the
            // full messaging-service path is written out here.
            Uri url = new Uri(EnvironmentConfig.ChatServiceBaseUrl + $"/api/messaging-service/chats/notifications/count" + typeFilter);

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // Only exactly 200 OK is accepted; any other success code, such as 204, also gives
                // the empty list.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var chatNotifications = JsonConvert.DeserializeObject<List<ChatNotification>>(jsonResponse);
                    return chatNotifications;
                }

                return ListUtil.EmptyList<ChatNotification>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return ListUtil.EmptyList<ChatNotification>();
            }
        }

        /// <summary>
        /// The result is the number of entries returned, not a sum of any counts inside them, so a
        /// failed request counts as 0.
        /// </summary>
        public async Task<long> GetChatNotificationCount(ChatType? chatType)
        {
            var notifications = await GetChatNotifications(chatType);
            return notifications.Count;
        }
        #endregion get

        #region mark as read
        /// <summary>
        /// chat must not be null, because chat.ChatId goes straight into the path.
        /// </summary>
        public async Task<bool> MarkChatAsRead(Models.Chat.Chat chat)
        {
            // build request url
            string url = EnvironmentConfig.ChatServiceBaseUrl + $"/api/messaging-service/chats/{chat.ChatId}/notifications/markasread";
            
            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send put request
                var response = await PlatformHttpClient.PutAsync(url, null);
                // Any status other than 204, including 200, gives false.
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return false;
            }
        }
        #endregion mark as read

        #region Toggle Chat On/Off
        /// <summary>
        /// Unlike the other methods, a null chatId throws before any request is sent instead of
        /// returning false.
        /// </summary>
        public async Task<bool> ToggleChatNotification(long? chatId, bool toggleOn)
        {
            if (chatId == null)
            {
                throw new InvalidOperationException(
                    "Cannot call ToggleChatNotification with an null chatId parameter.");
            }
            // build request url
            string url = EnvironmentConfig.ChatServiceBaseUrl + $"/api/messaging-service/chats/{chatId}/notifications/toggle?value={toggleOn.ToString()}";

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send put request
                var response = await PlatformHttpClient.PutAsync(url, null);
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return false;
            }
        }
        #endregion Toggle Chat On/Off
    }

}
