using System;
using Newtonsoft.Json;

namespace PlatformChat.Models.Base
{
    /// <summary>
    /// Audit fields the service stamps on its records: who created one and when.
    /// </summary>
    public class PlatformBase
    {
        [JsonProperty("createdId")]
        public long CreatedId { get; set; }

        [JsonProperty("createdDateTime")]
        public DateTime? CreatedDateTime { get; set; }
    }
}
