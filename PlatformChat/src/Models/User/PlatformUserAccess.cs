/*
 * Links a user access entry to one tenant, which Json.NET requires to be present and non-null.
 */
using Newtonsoft.Json;
using PlatformChat.Models.Base;
using PlatformChat.Models.Tenant;

namespace PlatformChat.Models.User
{
    public class PlatformUserAccess : PlatformBase
    {
        [JsonProperty("tenant", Required = Required.Always)]
        public PlatformTenant Tenant { get; set; }
    }
}
