/*
 * User search filters mapped to camelCase JSON keys, added to the fields of BaseSearchCriteria.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PlatformChat.Models.Base;

namespace PlatformChat.Models.User
{
    /// <summary>
    /// "includeJalverixAdmin" is required, so it is always written. The other filters may be null.
    /// </summary>
    public class PlatformUserSearchCriteria : BaseSearchCriteria
    {
        [JsonProperty("includeJalverixAdmin", Required = Required.Always)]
        public bool IncludeJalverixAdmin { get; set; }

        [JsonProperty("userType")]
        public string UserType { get; set; }

        /// <summary>
        /// These attributes set no NullValueHandling, so with default serializer settings a null
        /// list or string is written as JSON null rather than left out.
        /// </summary>
        [JsonProperty("associatedFacilityIds")]
        public IList<long> AssociatedFacilityIds { get; set; }

        [JsonProperty("associationTypes")]
        public IList<string> AssociationTypes { get; set; }

        [JsonProperty("searchType")]
        public string SearchType { get; set; }

        [JsonProperty("familyName")]
        public string FamilyName { get; set; }

        [JsonProperty("givenName")]
        public string GivenName { get; set; }
    }
}
