/*
 * JSON-mapped tenant; "name" and "mnemonic" use Required.Always, so Json.NET rejects JSON where
 * either is missing or null, while a missing tenantId leaves 0.
 */
using Newtonsoft.Json;
using PlatformChat.Models.Base;

namespace PlatformChat.Models.Tenant
{
    public class PlatformTenant : PlatformBase
    {
        [JsonProperty("tenantId")]
        public long TenantId { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("mnemonic", Required = Required.Always)]
        public string Mnemonic { get; set; }
    }
}
