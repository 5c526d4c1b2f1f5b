// Stand-in for the maker's logging framework: the remote log service that turns entries into DCS logs and posts them through the SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Netsmart.Essentials.Interfaces;
using Netsmart.Essentials.Xam.Rallero.Enumerations;
using Netsmart.Essentials.Xam.Rallero.Interfaces;
using Rallero.SDK.DCS2.Core;
using Rallero.SDK.DCS2.Core.Models;
using Xamarin.Forms;

namespace Netsmart.Essentials.Xam.Rallero.Interfaces
{
    public interface IRalleroConfiguration
    {
        APIEnvironment ApiEnvironment { get; }

        string ApiToken { get; }

        IDictionary<string, RalleroValueType> RalleroFieldTypeMappings { get; }

        string RalleroSource { get; }

        string RalleroSubSource { get; set; }

        IDictionary<RalleroTagName, string> RalleroTagMappings { get; }

        string SendLogEventName { get; }

        int SendLogsRetryAttempts { get; }
    }

    public interface IRalleroService
    {
        bool IsAvailable();

        void Log(Exception exception, IDictionary<string, string> parameters);

        void Log(string name, string message, IDictionary<string, string> parameters);
    }
}

namespace Netsmart.Essentials.Xam.Rallero.Rigging
{
    public class RalleroConfiguration : IRalleroConfiguration
    {
        public APIEnvironment ApiEnvironment { get; set; }

        public string ApiToken { get; set; }

        public string DatabaseName { get; set; }

        public string DataStoreCollectionName { get; set; }

        public IDictionary<string, RalleroValueType> RalleroFieldTypeMappings { get; set; }

        public string RalleroSource { get; set; }

        public string RalleroSubSource { get; set; }

        public IDictionary<RalleroTagName, string> RalleroTagMappings { get; set; }

        public string SendLogEventName { get; set; }

        public int SendLogsCadenceInSeconds { get; set; }

        public int SendLogsRetryAttempts { get; set; }
    }

    /// <summary>
    /// Queues each entry as a DCSLog and posts the queue when the SendLogEventName message arrives;
    /// a failed send keeps the entries until they have failed more than SendLogsRetryAttempts times.
    /// </summary>
    public class RalleroService : IRalleroService
    {
        private readonly IRalleroConfiguration _configuration;
        private readonly ISerializer _serializer;
        private readonly List<PendingLog> _pending = new List<PendingLog>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public RalleroService(IRalleroConfiguration configuration, ISerializer serializer)
        {
            _configuration = configuration;
            _serializer = serializer;
            MessagingCenter.Subscribe<object>(this, configuration.SendLogEventName, sender => SendLogsAsync());
        }

        public bool IsAvailable()
        {
            return !string.IsNullOrWhiteSpace(_configuration.ApiToken) && !string.IsNullOrWhiteSpace(_configuration.RalleroSource);
        }

        public void Log(Exception exception, IDictionary<string, string> parameters)
        {
            var log = ToLog(exception.GetType().Name, exception.Message, parameters, LogSeverity.ERROR);
            log.Fields["Exception"] = _serializer.Serialize(new { Type = exception.GetType().FullName, exception.Message, exception.StackTrace });
            Enqueue(log);
        }

        public void Log(string name, string message, IDictionary<string, string> parameters)
        {
            Enqueue(ToLog(name, message, parameters, LogSeverity.INFO));
        }

        private async Task SendLogsAsync()
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                List<PendingLog> batch;
                lock (_pending)
                    batch = new List<PendingLog>(_pending);
                if (batch.Count == 0 || !IsAvailable())
                    return;
                try
                {
                    RalleroSDKClient.SetEnvironment(_configuration.ApiEnvironment);
                    await RalleroSDKClient.PostLogDataAsync(batch.Select(pending => pending.Log).ToList(),
                        _configuration.RalleroSource, _configuration.ApiToken).ConfigureAwait(false);
                    lock (_pending)
                        _pending.RemoveAll(batch.Contains);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Log send failed: {e.Message}");
                    lock (_pending)
                    {
                        batch.ForEach(pending => pending.FailedSends++);
                        _pending.RemoveAll(pending => pending.FailedSends > _configuration.SendLogsRetryAttempts);
                    }
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void Enqueue(DCSLog log)
        {
            lock (_pending)
                _pending.Add(new PendingLog { Log = log });
        }

        private DCSLog ToLog(string name, string message, IDictionary<string, string> parameters, LogSeverity severity)
        {
            var values = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);

            string Take(RalleroTagName tag)
            {
                string key = null, value = null;
                if (_configuration.RalleroTagMappings?.TryGetValue(tag, out key) == true && values.TryGetValue(key, out value))
                    values.Remove(key);
                return value;
            }

            var taggedMessage = Take(RalleroTagName.Message);
            var taggedEventName = Take(RalleroTagName.EventName);
            var log = new DCSLog
            {
                Severity = severity,
                Subsource = _configuration.RalleroSubSource,
                Message = message ?? taggedMessage,
                Category_2 = name ?? taggedEventName,
                Environment = Take(RalleroTagName.Environment),
                Category_1 = Take(RalleroTagName.Category1),
                AccountName = Take(RalleroTagName.Email),
                Fields = new Dictionary<string, string>()
            };
            foreach (var tag in new[] { RalleroTagName.AppVersion, RalleroTagName.Status })
            {
                var value = Take(tag);
                if (value != null)
                    log.Fields[tag.ToString()] = value;
            }
            foreach (var pair in values.Where(pair => pair.Value != null))
            {
                log.Fields[pair.Key] = _configuration.RalleroFieldTypeMappings != null
                    && _configuration.RalleroFieldTypeMappings.TryGetValue(pair.Key, out var type)
                    ? Normalise(pair.Value, type)
                    : pair.Value;
            }
            return log;
        }

        private static string Normalise(string value, RalleroValueType type)
        {
            var invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case RalleroValueType.Boolean:
                    return bool.TryParse(value, out var flag) ? (flag ? "true" : "false") : value;
                case RalleroValueType.Integer:
                    return long.TryParse(value, NumberStyles.Integer, invariant, out var whole) ? whole.ToString(invariant) : value;
                default:
                    return double.TryParse(value, NumberStyles.Float, invariant, out var number) ? number.ToString("R", invariant) : value;
            }
        }

        private class PendingLog
        {
            public DCSLog Log { get; set; }

            public int FailedSends { get; set; }
        }
    }
}
