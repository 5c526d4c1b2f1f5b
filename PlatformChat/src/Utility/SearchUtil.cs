/*
 * Builds user search criteria from free text and passes them to the app's chat user service, which
 * returns the matching users asynchronously.
 */
using PlatformChat.Models.User;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PlatformChat.Utility
{
    public static class SearchUtil
    {
        /// <summary>
        /// The tenant's users matching the text; no text asks for every user of the tenant.
        /// </summary>
        public static Task<List<User>> SearchUsers(string searchText)
        {
            var criteria = new PlatformUserSearchCriteria();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                CreateSearchCriteriaForText(searchText, criteria);
            }
            return App.ChatUserService.SearchUsers(criteria);
        }

        public static void CreateSearchCriteriaForText(string searchText, PlatformUserSearchCriteria searchCriteria)
        {
            // Whitespace before a comma is collapsed, so "Smith , John" becomes "Smith, John" and
            // splits into two parts.
            searchText = (Regex.Replace(searchText, @"\s\s*,", ",")).Trim();
            var searchParts = searchText.Split(' ');
            // A single word is tried as both the given and the family name with ANY matching.
            if (searchParts.Length == 1)
            {
                var thePart = searchParts[0];
                searchCriteria.GivenName = thePart;
                searchCriteria.FamilyName = thePart;
                searchCriteria.MatchType = "ANY";
                return;
            }

            if (searchParts.Length > 1)
            {
                // A comma in the first word means family name first, so "Smith, John" gives family
                // Smith and given John, while "John Smith" gives given John. Words after the
                // second are ignored, and doubled spaces yield empty parts.
                if (searchParts[0].Contains(","))
                {
                    searchCriteria.FamilyName = searchParts[0].Replace(",", "");
                    searchCriteria.GivenName = searchParts[1];
                }
                else
                {
                    searchCriteria.FamilyName = searchParts[1];
                    searchCriteria.GivenName = searchParts[0];
                }

                searchCriteria.MatchType = "ALL";
            }
        }
    }
}
