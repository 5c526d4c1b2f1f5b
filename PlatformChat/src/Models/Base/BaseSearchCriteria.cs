using Newtonsoft.Json;

namespace PlatformChat.Models.Base
{
    /// <summary>
    /// MatchType is "ANY" (one filter must match) or "ALL" (every filter must match).
    /// </summary>
    public class BaseSearchCriteria
    {
        [JsonProperty("matchType")]
        public string MatchType { get; set; }
    }
}
