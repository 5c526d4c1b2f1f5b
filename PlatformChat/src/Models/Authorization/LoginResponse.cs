/*
 * Holds the token that a sign-in reply returns, read from JSON.
 */
using Newtonsoft.Json;

namespace PlatformChat.Models.Authorization
{
    public class LoginResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
