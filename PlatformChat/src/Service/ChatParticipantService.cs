/*
 * Wraps the chat service's participant endpoints under the shared chats base URL: a GET that reads
 * a chat's participants and a POST that adds a list of them. Each call puts App.AuthService.Token
 * into the inherited client's bearer header just before sending, so a login must have set that
 * token first. Replies are read as JSON lists of ChatParticipant, and failures are logged to the
 * console and returned as an empty list or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class ChatParticipantService : AuthorizationService
    {
        /// <summary>
        /// Read once per instance; chat paths are appended to it, e.g. chat 42 gives
        /// "/42/participants?with=users&amp;with=person".
        /// </summary>
        private readonly string ChatServiceChatsBaseUrl = EnvironmentConfig.ChatServiceChatsBaseUrl;

        #region get
        /// <summary>
        /// Empty on error, non-success or 204, so a failed request looks like a chat with no
        /// participants.
        /// </summary>
        public async Task<IList<ChatParticipant>> GetParticipantsByChatId(long chatId)
        {
            // build request url
            Uri url = new Uri(ChatServiceChatsBaseUrl
                              + $"/{chatId}/participants?with=users&with=person");

            // Starts empty so that every path that skips deserialisation returns a usable list; a
            // JSON body of "null" would replace it with null.
            var participants = new List<ChatParticipant>();
            try
            {
                // Set on the client's default headers before each call, so the token
                // App.AuthService holds at that moment is sent.
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NoContent)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    // The whole body must be a JSON array of participants.
                    participants = JsonConvert.DeserializeObject<List<ChatParticipant>>(jsonResponse);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");

            }

            return participants;
        }
        #endregion get

        /// <summary>
        /// Returns null on failure, unlike the GET, which returns an empty list; includeHistory is
        /// placed in the query unencoded.
        /// </summary>
        public async Task<IList<ChatParticipant>> CreateParticipantsForChat(long chatId, IList<ChatParticipant> participants, string includeHistory)
        {
            // build request url
            Uri url = new Uri(ChatServiceChatsBaseUrl + $"/{chatId}/participants/list?includeHistory={includeHistory}" + "&with=users&with=person");

            // The participants go out as a single JSON array.
            var requestContent = new StringContent(JsonConvert.SerializeObject(participants),
                Encoding.UTF8, "application/json");
            
            // Because this line is outside the try, an exception here reaches the caller instead
            // of becoming null.
            PlatformHttpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

            try
            {
                // The POST result is the server's list of participants, not the list that was
                // passed in.
                var response = await PlatformHttpClient.PostAsync(url, requestContent);
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var recParticipants = JsonConvert.DeserializeObject<List<ChatParticipant>>(jsonResponse);
                    return recParticipants;
                }

                return null;
            }
            catch (Exception ex) 
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
    }
}
