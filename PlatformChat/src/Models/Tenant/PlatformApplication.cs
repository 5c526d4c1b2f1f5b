/*
 * JSON-mapped application with id, name and mnemonic; Json.NET fails when "name" is missing or
 * null.
 */
using Newtonsoft.Json;

namespace PlatformChat.Models.Tenant
{
    public class PlatformApplication
    {
        [JsonProperty("applicationId")]
        public long ApplicationId { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("mnemonic")]
        public string Mnemonic { get; set; }
    }
}
