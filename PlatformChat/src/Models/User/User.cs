using System.Collections.Generic;
using Newtonsoft.Json;
using PlatformChat.Models.Base;

namespace PlatformChat.Models.User
{
    /// <summary>
    /// Access is only filled when the request asks for it (with=access).
    /// </summary>
    public class User : PlatformBase
    {
        [JsonProperty("userId")]
        public long UserId { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("personName")]
        public string PersonName { get; set; }

        [JsonProperty("access")]
        public IList<PlatformUserAccess> Access { get; set; }
    }
}
