/*
 * Holds the claims decoded from a login token, along with an expiry check.
 */
using System;

namespace PlatformChat.Service
{
    public class UserInfo
    {
        public long ApplicationId { get; set; }
        public long TenantId { get; set; }
        public long UserId { get; set; }
        public bool JalverixAdmin { get; set; }
        public string Status { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// The comparison is made in UTC, and a token whose expiry equals the current instant
        /// already counts as expired.
        /// </summary>
        public bool IsExpired()
        {
            var now = DateTime.UtcNow;

            return DateTime.Compare(ExpiryDate.ToUniversalTime(), now) <= 0;
        }
    }
}
