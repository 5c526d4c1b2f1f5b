// Stand-in for the maker's logging framework: the app logger that routes an entry to the console and to the remote log.
using System;
using System.Collections.Generic;
using Netsmart.Essentials.Enumerations;
using Netsmart.Essentials.Rigging;
using Netsmart.Essentials.Xam.Extended.Interfaces;

namespace Netsmart.Essentials.Rigging
{
    public class AppLogEntry
    {
        public string Name { get; set; }

        public string Message { get; set; }

        public IList<KeyValuePair<string, string>> LogParameters { get; set; }

        public Exception Exception { get; set; }
    }
}

namespace Netsmart.Essentials.Xam.Extended.Interfaces
{
    public interface IAppSettings
    {
        AppMode AppMode { get; }

        bool UseAppCenterLogger { get; }

        bool UseConsoleLogger { get; }

        bool UseNetsmartLogger { get; }
    }
}

namespace Netsmart.Essentials.Xam.Extended.Rigging
{
    public class AppLogger
    {
        public AppLogger(IAppSettings appSettings)
        {
            AppSettings = appSettings;
        }

        public IAppSettings AppSettings { get; }

        /// <summary>
        /// Sends the entry to each target in logTarget that is not in excludedTargets and that the settings switch on.
        /// </summary>
        public void Log(string name, string message, IDictionary<string, string> logParameters, Exception exception,
            LogTarget logTarget, LogTarget excludedTargets)
        {
            var targets = logTarget & ~excludedTargets;
            var entry = new AppLogEntry
            {
                Name = name,
                Message = message,
                LogParameters = logParameters == null ? null : new List<KeyValuePair<string, string>>(logParameters),
                Exception = exception
            };

            if ((targets & LogTarget.Debugger) != 0 && AppSettings.UseConsoleLogger)
                Console.WriteLine($"{name}: {message}{(exception == null ? "" : " " + exception)}");
            if ((targets & LogTarget.Remote) != 0 && AppSettings.UseNetsmartLogger)
                LogToNetsmart(entry);
        }

        protected virtual void LogToNetsmart(AppLogEntry appLogEntry)
        {
        }
    }
}
