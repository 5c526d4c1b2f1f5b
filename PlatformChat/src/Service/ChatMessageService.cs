/*
 * Reads and posts chat messages through the chat service's per-chat messages endpoint, sending the
 * bearer token from App.AuthService with each request. A failed read falls back to an empty list
 * and a failed create returns null, so exceptions from the HTTP call do not reach callers.
 */
using PlatformChat.Models.Chat.Message;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class ChatMessageService : AuthorizationService
    {
        private readonly string ChatServiceUrl = EnvironmentConfig.ChatServiceChatsBaseUrl;

        #region get
        /// <summary>
        /// start and limit page through the messages. For example, start=40 and limit=20 requests
        /// ".../{chatId}/messages?start=40&amp;limit=20". A null chatId leaves the id segment
        /// empty, giving "//messages".
        /// </summary>
        public async Task<List<ChatMessage>> GetMessagesForChat(long? chatId, long start = 0, long limit = 20)
        {
            // build request url
            Uri url = new Uri(ChatServiceUrl + $"/{chatId}/messages?start={start}&limit={limit}");

            List<ChatMessage> messages = new List<ChatMessage>();
            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // A 204 No Content, an error status or an exception all return the empty list
                // created above.
                if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NoContent)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    messages = JsonConvert.DeserializeObject<List<ChatMessage>>(jsonResponse);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");

            }

            return messages;
        }
        #endregion get

        #region create
        public async Task<ChatMessage> CreateMessage(ChatMessage chatMessage)
        {
            // build request url
            Uri url = new Uri(ChatServiceUrl + $"/{chatMessage.ChatId}/messages");

            var requestContent = new StringContent(JsonConvert.SerializeObject(chatMessage), Encoding.UTF8, "application/json");

            // The header is set on the shared client's defaults before the try. It therefore also
            // applies to later requests made by this instance.
            PlatformHttpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

            try
            {

                var response = await PlatformHttpClient.PostAsync(url, requestContent);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var respChatMessage = JsonConvert.DeserializeObject<ChatMessage>(jsonResponse);
                    return respChatMessage;
                }
                else
                {
                    // Only the status code is logged, and the caller gets null for any non-success
                    // response.
                    Console.WriteLine(response.StatusCode);
                    return null;
                }
            } catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
        #endregion create

    }
}
