using System;
using System.Collections.Generic;

namespace Rallero.SDK.DCS2.Core.Models
{
    /// <summary>
    /// Metric posted to /metric/{source}; Value is a string and is sent as given, with Timestamp
    /// defaulting to creation time in UTC.
    /// </summary>
    public class DCSMetric
    {
        public String MetricName { get; set; }
        public System.DateTime Timestamp { get; set; }
        public String Value { get; set; }
        public String Environment { get; set; }
        public String Category_1 { get; set; }
        public String Category_2 { get; set; }
        public String Category_3 { get; set; }
        public String Category_4 { get; set; }
        public String Category_5 { get; set; }
        public String Subsource { get; set; }
        public String AccountID { get; set; }
        public String AccountName { get; set; }
        public String NPCID { get; set; }
        public string ServerName { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Entries are merged into the metric's top-level JSON; a key that repeats a property
        /// name or another key makes the post throw.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        public DCSMetric()
        {
            Timestamp = DateTime.UtcNow;
        }
    }
}
