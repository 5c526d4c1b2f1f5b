/*
 * Credentials and application id of a sign-in request, written as JSON under the names in the
 * attributes.
 */
using Newtonsoft.Json;

namespace PlatformChat.Models.Authorization
{
    public class Login
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("applicationId")]
        public long ApplicationId { get; set; }
    }
}
