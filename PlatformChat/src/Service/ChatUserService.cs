/*
 * Wraps the user service: a JSON search, single-user lookups by id and by login id, a bulk lookup
 * by ids, and a form-encoded entity search. Each method reads App.AuthService.Token at call time
 * and puts it into the bearer header before sending. The only state here is the base URL, and the
 * login members inherited from AuthorizationService go unused. The list methods fall back to an
 * empty list on 204, non-success or exception, the single-user methods fall back to null, and
 * every failure is logged to the console, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.User;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class ChatUserService : AuthorizationService
    {
        /// <summary>
        /// Read once per instance; paths such as "/search", "/ids" and "/{userId}" are appended,
        /// e.g. user 7 gives "/7?with=access&amp;with=person".
        /// </summary>
        private readonly string ChatUserServiceBaseUrl = EnvironmentConfig.ChatUserServiceBaseUrl;

        #region get
        /// <summary>
        /// Returns an empty list on 204, non-success or error, so a failed search and a search with
        /// no hits look the same.
        /// </summary>
        public async Task<List<User>> SearchUsers(PlatformUserSearchCriteria searchCriteria)
        {
            // The criteria object is serialised as the JSON body, so the fields sent follow
            // PlatformUserSearchCriteria under Newtonsoft's default settings.
            Uri url = new Uri(ChatUserServiceBaseUrl + $"/search");

            // send request
            var requestContent = new StringContent(
                JsonConvert.SerializeObject(searchCriteria),
                Encoding.UTF8, "application/json");

            // Starts empty so that the 204, non-success and exception paths all return it; a JSON
            // body of "null" would replace it with null.
            var users = new List<User>();
            try
            {
                // The token comes from App.AuthService, not this instance, so the search runs
                // under the app-wide session.
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                var response = await PlatformHttpClient.PostAsync(url, requestContent);

                if (response.IsSuccessStatusCode)
                {
                    // 204 has no body; the empty list is kept.
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        var jsonResponse = await response.Content.ReadAsStringAsync();
                        users = JsonConvert.DeserializeObject<List<User>>(jsonResponse);
                    }
                }
                else
                {
                    // A non-success reply is only logged, so the caller sees the same empty list
                    // as for no hits.
                    Console.WriteLine("Not successful");
                    Console.WriteLine(response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
            }

            return users;
        }

        /// <summary>
        /// with=access and with=person ask for extra data on the user; null on any failure.
        /// </summary>
        public async Task<User> GetUser(long userId)
        {
            // build request url
            Uri url = new Uri(ChatUserServiceBaseUrl + $"/{userId}?with=access&with=person");

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // Unlike the list methods, 204 is not handled apart here, so any 2xx body goes to
                // the deserialiser.
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var user = JsonConvert.DeserializeObject<User>(jsonResponse);
                    return user;
                }

                // Reached only on a non-2xx reply.
                Console.WriteLine(response.StatusCode);
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same failure handling as GetUser: null, with the status code logged.
        /// </summary>
        public async Task<User> GetLoginUser(long userId)
        {
            // build request url
            Uri url = new Uri(ChatUserServiceBaseUrl + $"/login/{userId}");

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // GetLoginUser matches GetUser except for the "/login/{userId}" path and the
                // missing with= options.
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var user = JsonConvert.DeserializeObject<User>(jsonResponse);
                    return user;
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

        /// <summary>
        /// Sends the ids as a JSON array; an empty list on failure or 204.
        /// </summary>
        public async Task<List<User>> GetUsersByIds(List<long> userIds)
        {
            // The ids travel in the body rather than the URL, so a long id list does not lengthen
            // the URL; with=person asks for person data on each user.
            Uri url = new Uri(ChatUserServiceBaseUrl + $"/ids?with=person");

            // send request
            var requestContent = new StringContent(
                JsonConvert.SerializeObject(userIds),
                Encoding.UTF8, "application/json");

            // Kept as the result for 204, non-success and exception alike.
            var users = new List<User>();
            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                var response = await PlatformHttpClient.PostAsync(url, requestContent);

                if (response.IsSuccessStatusCode)
                {
                    // A 204 reply has no body, so the empty list stays.
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        var jsonResponse = await response.Content.ReadAsStringAsync();
                        users = JsonConvert.DeserializeObject<List<User>>(jsonResponse);
                    }
                }
                else
                {
                    Console.WriteLine("Not successful");
                    Console.WriteLine(response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
            }

            return users;
        }

        /// <summary>
        /// Shares the /search endpoint with SearchUsers but sends form-encoded fields instead of
        /// JSON.
        /// </summary>
        public async Task<List<User>> GetEntityUsers(string entityUid, string entityMeaning)
        {
            // This is the same endpoint as SearchUsers, but the body is form fields instead of
            // JSON.
            Uri url = new Uri(ChatUserServiceBaseUrl + $"/search");

            // send request
            var users = new List<User>();
            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // The keys are sent exactly as written as the form field names, so changing their
                // spelling changes the request the server receives.
                var searchParams = new Dictionary<string, string>()
                {
                    { "entityUID", entityUid },
                    { "entityMeaning", entityMeaning }
                };
                // A null entityUid or entityMeaning is passed into FormUrlEncodedContent as is,
                // and any exception it throws is caught below and ends in an empty list.
                var response = await PlatformHttpClient.PostAsync(url, new FormUrlEncodedContent(searchParams));

                // The branching matches SearchUsers: 2xx with a body is deserialised, 204 keeps
                // the empty list, and other codes are logged.
                if (response.IsSuccessStatusCode)
                {
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        var jsonResponse = await response.Content.ReadAsStringAsync();
                        users = JsonConvert.DeserializeObject<List<User>>(jsonResponse);
                    }
                }
                else
                {
                    Console.WriteLine("Not successful");
                    Console.WriteLine(response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
            }

            // Callers cannot tell a failed entity search from one with no users, since both return
            // an empty list.
            return users;
        }
        #endregion get
    }
}
