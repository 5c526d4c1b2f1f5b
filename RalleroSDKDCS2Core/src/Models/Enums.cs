/*
 * Pairs each API environment with the base URL that the client reads from its Description, and
 * lists the severities a log entry can carry.
 */
using System.ComponentModel;

namespace Rallero.SDK.DCS2.Core.Models
{
    public enum APIEnvironment
    {
        [Description("https://collector-api-test.example")]
        DEV,
        [Description("https://collector-api.example")]
        PROD,
        [Description("http://collector-api.example")]
        PROD_HTTP,
        [Description("http://collector-api-test.example")]
        DEV_HTTP
    }

    public enum LogSeverity
    {
        /// <summary>
        /// Severities are sent by name, so ERROR goes out as the string "ERROR", not its number.
        /// </summary>
        TRACE,
        DEBUG,
        INFO,
        WARNING,
        ERROR,
        CRIT,
        LOW,
        MED,
        HIGH,
        OK,
        SUCCESS
    }
}
