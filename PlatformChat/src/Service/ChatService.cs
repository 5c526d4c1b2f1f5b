/*
 * Lists, loads, creates and looks up chats through the chat service, and each request carries the
 * bearer token from App.AuthService. The two list methods differ only in the query they build.
 * Both go through RetrieveChatsForUser, which returns an empty list on failure. The GetChatById
 * overloads that take an id reject a null id and build a query, then call the private string
 * overload. That overload, like CreateChat and GetChatForUsers, returns null on a non-success
 * status or an exception. Related data is requested with repeated "with" parameters.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.Chat;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class ChatService : AuthorizationService
    {
        private readonly string ChatServiceUrl = EnvironmentConfig.ChatServiceChatsBaseUrl;

        #region get
        /// <summary>
        /// For example, userId=7 with the defaults gives
        /// ".../search/user/7?start=0&amp;limit=20&amp;latest=0&amp;with=participants&amp;with=users&amp;with=notificationCount&amp;chatType=CONVERSATION".
        /// </summary>
        public async Task<IList<Chat>> GetConversationChatsForUser(long userId, long start=0, long limit=20, long latest=0)
        {
            // build request url
            string url = ChatServiceUrl + $"/search/user/{userId}?start={start}&limit={limit}&latest={latest}"
                         + "&with=participants&with=users&with=notificationCount&chatType=CONVERSATION";

            return await RetrieveChatsForUser(url);
        }

        /// <summary>
        /// entityMeaning is appended without encoding, so it must already be URL-safe. A null value
        /// ends the query with an empty "entityMeaning=".
        /// </summary>
        public async Task<IList<Chat>> GetEntityChatsForUser(long userId, string entityMeaning, long start=0, long limit=20, long latest=0)
        {
            // build request url
            string url = ChatServiceUrl + $"/search/user/{userId}?start={start}&limit={limit}&latest={latest}" 
                        +"&with=participants&with=users&with=entities&with=notificationCount&chatType=ENTITY&entityMeaning=" + entityMeaning;
            return await RetrieveChatsForUser(url);
        }

        private async Task<IList<Chat>> RetrieveChatsForUser(string requestUrl)
        {
            Uri url = new Uri(requestUrl);
            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);
                
                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // A 204 No Content is treated like a failure and falls through to a new empty
                // list.
                if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NoContent)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var chats = JsonConvert.DeserializeObject<List<Chat>>(jsonResponse);
                    
                    return chats;
                }
            
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                
            }

            return new List<Chat>();
        }
        
        /// <summary>
        /// Requests the chat with its participants, users and entity, but without messages. A null
        /// chatId is logged and returns null without sending a request.
        /// </summary>
        public async Task<Chat> GetChatById(long? chatId)
        {
            if (chatId == null)
            {
                Console.WriteLine("Cannot retrieve a chat when the chatId parameter is null.");
                return null;
            }

            // build request url
            string url = ChatServiceUrl + $"/{chatId}?with=participants&with=users&with=entity";
            return await GetChatById(url);
        }
        
        /// <summary>
        /// Also embeds the chat's messages and notification count, and passes latest on to the
        /// service; for example, latest=0 appends "&amp;latest=0".
        /// </summary>
        public async Task<Chat> GetChatById(long? chatId, long latest)
        {
            if (chatId == null )
            {
                Console.WriteLine("Cannot retrieve a chat when the chatId or latest parameter is null.");
                return null;
            }

            // build request url
            string url = ChatServiceUrl + $"/{chatId}?with=participants&with=users&with=entity" 
                         + "&with=messages&with=notificationCount" + $"&latest={latest}";
            return await GetChatById(url);
        }

        /// <summary>
        /// This private overload takes a string URL, while the public overloads take long?, so
        /// calls that pass a built URL resolve here. Any success status is deserialized, and an
        /// empty body yields a null chat.
        /// </summary>
        private async Task<Chat> GetChatById(string requestUrl)
        {
            Uri url = new Uri(requestUrl);

            // The header is set before the try, on the client's shared defaults.
            PlatformHttpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", App.AuthService.Token);
            try
            {
                
                // send request
                var response = await PlatformHttpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var retChat = JsonConvert.DeserializeObject<Chat>(jsonResponse);
                    return retChat;
                }
                else
                {
                    Console.WriteLine(response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex) 
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
        #endregion get
        
        #region create
        public async Task<Chat> CreateChat(Chat chat, string source)
        {
            // Posts to the chats base URL itself and returns the chat deserialized from the
            // service's reply, not the chat that was passed in.
            Uri url = new Uri(ChatServiceUrl);

            var requestContent = new StringContent(JsonConvert.SerializeObject(chat),
                                    Encoding.UTF8, "application/json");

            PlatformHttpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

            try
            {
                // send request
                var response = await PlatformHttpClient.PostAsync(url, requestContent);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var retChat = JsonConvert.DeserializeObject<Chat>(jsonResponse);
                    return retChat;
                }
                else
                {
                    // Returns null without logging the status, unlike the other methods here.
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
        #endregion create

        /// <summary>
        /// Posts the user ids as a JSON array, for example [3,9], and returns the single chat in
        /// the reply, with its messages, participants and users embedded.
        /// </summary>
        public async Task<Chat> GetChatForUsers(List<long> userIds)
        {
            Uri url = new Uri(ChatServiceUrl + $"/search/user/ids?with=messages&with=participants&with=users");

            // send request
            var requestContent = new StringContent(
                JsonConvert.SerializeObject(userIds),
                Encoding.UTF8, "application/json");

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);
                
                var response = await PlatformHttpClient.PostAsync(url, requestContent);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var retChat = JsonConvert.DeserializeObject<Chat>(jsonResponse);
                    return retChat;
                }
                else
                {
                    Console.WriteLine(response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
    }
}
