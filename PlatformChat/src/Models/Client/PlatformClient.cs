/*
 * Client record read from JSON: the person's name plus the inherited audit fields.
 */
using Newtonsoft.Json;
using PlatformChat.Models.Base;

namespace PlatformChat.Models.Client
{
    public class PlatformClient : PlatformBase
    {
        [JsonProperty("personName")]
        public string PersonName { get; set; }
    }
}
