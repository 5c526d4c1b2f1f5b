/*
 * JSON-mapped referral with a numeric id, a referral number kept as a string, and the client it
 * belongs to.
 */
using Newtonsoft.Json;
using PlatformChat.Models.Base;
using PlatformChat.Models.Client;

namespace PlatformChat.Models.Referral
{
    public class Referral : PlatformBase
    {
        [JsonProperty("referralId")]
        public long ReferralId { get; set; }

        [JsonProperty("referralNumber")]
        public string ReferralNumber { get; set; }

        [JsonProperty("client")]
        public PlatformClient Client { get; set; }
    }
}
