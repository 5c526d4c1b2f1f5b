/*
 * Holds one configuration record for the config post methods; each non-blank property becomes a
 * JSON string field, and Fields entries are merged into the same object.
 */
using System;
using System.Collections.Generic;

namespace Rallero.SDK.DCS2.Core.Models
{
    public class DCSConfig
    {
        public String Version { get; set; }
        public System.DateTime Timestamp { get; set; }
        public String Appname { get; set; }
        public String Environment { get; set; }
        public String Subsource { get; set; }
        public String AccountID { get;set; }
        public String AccountName { get;set; }
        public String NPCID { get;set; }
        public string ServerName { get; set; }
        public string Scope { get; set; }
        public Dictionary<string, string> Fields { get; set; }

        public DCSConfig()
        {
            // Stamped in UTC at construction, so it records creation time unless overwritten.
            Timestamp = DateTime.UtcNow;
        }
    }
}
