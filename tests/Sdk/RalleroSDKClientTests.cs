/*
 * Posts metrics, logs and configuration records through the static RalleroSDKClient, then reads
 * back what the collector received under a fresh source name. Because each test uses its own
 * source, tests never see each other's records. The constructor runs before each test and sets the
 * DEV environment and the configured token again. This matters because the client's settings are
 * static and one test clears the token. The checks cover merged fields, left-out blank values,
 * severity names, token precedence, the missing-token check, and how failed replies surface in the
 * synchronous and asynchronous calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PlatformChat.Tests.Support;
using Rallero.SDK.DCS2.Core;
using Rallero.SDK.DCS2.Core.Models;
using Xunit;

namespace PlatformChat.Tests.Sdk
{
    public class RalleroSDKClientTests
    {
        private const string ConfiguredToken = "configured-token";

        public RalleroSDKClientTests()
        {
            // The collector property is read before any post, so anything its getter starts
            // happens first.
            _ = Stands.Collector;
            RalleroSDKClient.SetEnvironment(APIEnvironment.DEV);
            RalleroSDKClient.SetAuthentication(ConfiguredToken);
        }

        /// <summary>
        /// The N format gives the Guid as 32 hex digits without dashes, so each source name is
        /// unique.
        /// </summary>
        private static string NewSource() => "src" + Guid.NewGuid().ToString("N");

        private static IReadOnlyList<JsonElement> Records(string kind, string source) =>
            Stands.Collector.Get(kind, source).Select(r => r.Record).ToList();

        [Fact]
        public void PostMetricData_SendsRecordWithFieldsMergedAndBlankValuesLeftOut()
        {
            var source = NewSource();
            var timestamp = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // Category_1 is only a space, and Fields holds one entry. The record must carry Tenant
            // at the top level and must not contain Category_1, Fields or Environment.
            RalleroSDKClient.PostMetricData(new DCSMetric
            {
                MetricName = "Logins",
                Value = "3",
                Timestamp = timestamp,
                Category_1 = " ",
                Fields = new Dictionary<string, string> { ["Tenant"] = "North" }
            }, source);

            var record = Assert.Single(Records("metric", source));
            Assert.Equal("Logins", record.GetProperty("MetricName").GetString());
            Assert.Equal("3", record.GetProperty("Value").GetString());
            // A UTC time is written in round-trip form, with seven fractional digits and a
            // trailing Z.
            Assert.Equal("2024-01-02T03:04:05.0000000Z", record.GetProperty("Timestamp").GetString());
            Assert.Equal("North", record.GetProperty("Tenant").GetString());
            Assert.False(record.TryGetProperty("Category_1", out _));
            Assert.False(record.TryGetProperty("Fields", out _));
            Assert.False(record.TryGetProperty("Environment", out _));
        }

        [Fact]
        public async Task PostMetricDataAsync_SendsEveryMetricOfTheList()
        {
            var source = NewSource();
            await RalleroSDKClient.PostMetricDataAsync(new List<DCSMetric>
            {
                new DCSMetric { MetricName = "a", Value = "1" },
                new DCSMetric { MetricName = "b", Value = "2" }
            }, source);

            Assert.Equal(new[] { "a", "b" },
                Records("metric", source).Select(r => r.GetProperty("MetricName").GetString()));
        }

        [Fact]
        public async Task PostLogData_SyncAndAsync_SendLogsWithSeverityByName()
        {
            var source = NewSource();
            RalleroSDKClient.PostLogData(new DCSLog { Message = "first" }, source);
            await RalleroSDKClient.PostLogDataAsync(new DCSLog { Message = "second", Severity = LogSeverity.ERROR }, source);

            var records = Records("log", source);
            Assert.Equal(2, records.Count);
            // A log with no severity set goes out as TRACE. Severities are written by name, not by
            // number.
            Assert.Equal("TRACE", records[0].GetProperty("Severity").GetString());
            Assert.Equal("ERROR", records[1].GetProperty("Severity").GetString());
            Assert.Equal("second", records[1].GetProperty("Message").GetString());
            // ParseExact with the o format throws unless the timestamp is in round-trip form; that
            // throw is the assertion.
            DateTime.ParseExact(records[0].GetProperty("Timestamp").GetString(), "o", CultureInfo.InvariantCulture);
        }

        [Fact]
        public async Task PostConfigData_SyncAndAsync_SendConfigRecords()
        {
            var source = NewSource();
            RalleroSDKClient.PostConfigData(new DCSConfig { Appname = "chat", Version = "1.0" }, source);
            await RalleroSDKClient.PostConfigDataAsync(new List<DCSConfig> { new DCSConfig { Appname = "chat", Version = "1.1" } }, source);

            Assert.Equal(new[] { "1.0", "1.1" },
                Records("config", source).Select(r => r.GetProperty("Version").GetString()));
        }

        [Fact]
        public async Task TokenGivenAsArgument_WinsOverTheConfiguredOne()
        {
            var source = NewSource();
            RalleroSDKClient.PostLogData(new DCSLog { Message = "configured" }, source);
            await RalleroSDKClient.PostLogDataAsync(new DCSLog { Message = "given" }, source, "given-token");

            // The collector stores the token each request carried. A token passed as an argument
            // overrides the configured one for that call only.
            Assert.Equal(new[] { ConfiguredToken, "given-token" }, Stands.Collector.Get("log", source).Select(r => r.Token));
        }

        [Fact]
        public async Task MissingToken_ThrowsBeforeAnyRequest()
        {
            var source = NewSource();
            // Clears the configured token. The constructor sets it again for the next test.
            RalleroSDKClient.SetAuthentication(null);

            var error = Assert.Throws<Exception>(() => RalleroSDKClient.PostMetricData(new DCSMetric { MetricName = "m" }, source));
            Assert.Contains("Missing Authentication Token", error.Message);
            // A token argument of only a space also counts as missing, and neither call reaches
            // the collector.
            await Assert.ThrowsAsync<Exception>(() => RalleroSDKClient.PostConfigDataAsync(new DCSConfig(), source, " "));
            Assert.Empty(Stands.Collector.Get("metric", source));
            Assert.Empty(Stands.Collector.Get("config", source));
        }

        [Fact]
        public async Task NonOkReply_ThrowsApplicationExceptionWithBodySyncAndExceptionAsync()
        {
            // The path no/such has no collector endpoint. The synchronous call raises
            // ApplicationException with the reply body as its message; the asynchronous call
            // raises a plain Exception whose message starts with the method tag.
            var error = Assert.Throws<ApplicationException>(() => RalleroSDKClient.PostLogData(new DCSLog(), "no/such"));
            Assert.Equal("no collector endpoint at this path", error.Message);

            var asyncError = await Assert.ThrowsAsync<Exception>(() => RalleroSDKClient.PostLogDataAsync(new DCSLog(), "no/such"));
            Assert.StartsWith("[RalleroSDKClient PostLogDataAsync]", asyncError.Message);
        }
    }
}
