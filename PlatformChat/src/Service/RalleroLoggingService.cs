/*
 * Extends the app logger so that entries handed to LogToNetsmart are also forwarded to Rallero
 * with app mode, tenant name, user email and user id added. StartRalleroSend loads the current
 * user and tenant if needed and starts a repeating timer; each live tick, and each
 * StopRalleroSend, sends a SendRalleroEvent message over MessagingCenter. A generation counter
 * lets only the newest timer keep running. ResetTenantAndApplicationName pauses the timer, reloads
 * user and tenant, and restarts it if it had been running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Netsmart.Essentials.Enumerations;
using Netsmart.Essentials.Rigging;
using Netsmart.Essentials.Xam.Rallero.Enumerations;
using Netsmart.Essentials.Xam.Rallero.Interfaces;
using Netsmart.Essentials.Xam.Rallero.Rigging;
using PlatformChat.Models.Tenant;
using PlatformChat.Models.Utility;
using PlatformChat.Utility;
using PlatformChat.Utility.Extensions;
using Xamarin.Forms;
using IAppSettings = Netsmart.Essentials.Xam.Extended.Interfaces.IAppSettings;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    /// <summary>
    /// AppLogger that also forwards entries to Rallero, tagging each with tenant, user and app
    /// mode, and asks for a batch send every 60 seconds.
    /// </summary>
    public class RalleroLoggingService : Netsmart.Essentials.Xam.Extended.Rigging.AppLogger
    {
        /// <summary>
        /// Tenant looked up instead of the user's own when UserInfo.JalverixAdmin is true.
        /// </summary>
        private const int SandboxTenantId = 1;
        private const int RalleroSendIntervalSeconds = 60;
        private const string TenantNameCategory = "TenantName";
        /// <summary>
        /// Static application whose Name feeds RalleroSubSource; its id and name are set in the
        /// static constructor.
        /// </summary>
        private static readonly PlatformApplication ReferralManager = new PlatformApplication();

        /// <summary>
        /// The sub-source reads ReferralManager.Name while this static initializer runs, which is
        /// before the static constructor assigns the name; the static constructor copies it again.
        /// </summary>
        public static readonly IRalleroConfiguration RalleroConfiguration = new RalleroConfiguration
        {
            ApiEnvironment = EnvironmentConfig.RalleroEnvironment,
            ApiToken = "<RALLERO_API_TOKEN>",
            DatabaseName = "jalverixChatRalleroDb",
            DataStoreCollectionName = "DcsLogMessages",
            RalleroFieldTypeMappings = new Dictionary<string, RalleroValueType>
                
            {
                ["IsOnline"] = RalleroValueType.Boolean,
                ["Quantity"] = RalleroValueType.Integer,
                ["DurationInMinutes"] = RalleroValueType.Double,
                ["DurationInSeconds"] = RalleroValueType.Double
            },
            RalleroSource = "samplemessenger",
            RalleroSubSource = ReferralManager.Name,
            RalleroTagMappings = new Dictionary<RalleroTagName, string>
                
            {
                [RalleroTagName.AppVersion] = "AppVersion",
                [RalleroTagName.Category1] = TenantNameCategory,
                [RalleroTagName.Email] = "Email",
                [RalleroTagName.EventName] = "LogEventName",
                [RalleroTagName.Environment] = "Environment",
                [RalleroTagName.Message] = "Message",
                [RalleroTagName.Status] = "ExecutionStatus"
            },
            SendLogEventName = ViewModelMessageNames.SendRalleroEvent,
            SendLogsCadenceInSeconds = RalleroSendIntervalSeconds,
            SendLogsRetryAttempts = 10
        };

        /// <summary>
        /// _timerIsActive says a timer should be sending; _timerGeneration counts starts so older
        /// timers can tell they are stale.
        /// </summary>
        private bool _timerIsActive;
        private int _timerGeneration;

        public RalleroLoggingService(IAppSettings appSettings, IRalleroService ralleroService) :
            base(appSettings)
        {
            RalleroService = ralleroService;
        }

        private static string TenantName { get; set; }

        private IRalleroService RalleroService { get; }

        private Models.User.User CurrentUser { get; set; }

        static RalleroLoggingService()
        {
            // Runs after the field initializers above, so RalleroConfiguration was built before
            // this name was set and takes it here. ResetTenantAndApplicationName copies it again later.
            ReferralManager.ApplicationId = 2;
            ReferralManager.Name = "Referral Manager";
            RalleroConfiguration.RalleroSubSource = ReferralManager.Name;
        }

        /// <summary>
        /// Does nothing if a timer is already active. Example: the first call makes generation 1;
        /// after a stop and restart the new timer holds 2, and the old one sees 1 != 2 on its next
        /// tick and stops.
        /// </summary>
        public async Task StartRalleroSend()
        {
            if (_timerIsActive)
                return;

            // The ResetTenantAndApplicationName call made here sees the timer inactive, so it does
            // not call back into this method.
            if (TenantName == null || CurrentUser == null)
                await ResetTenantAndApplicationName();

            _timerIsActive = true;
            var generation = ++_timerGeneration;
            // Device.StartTimer keeps firing while the callback returns true, so clearing
            // _timerIsActive, or starting a newer timer, stops it within one interval.
            Device.StartTimer(TimeSpan.FromSeconds(RalleroSendIntervalSeconds), () =>
            {
                var isCurrent = _timerIsActive && generation == _timerGeneration;
                if (isCurrent)
                    SendToRallero();
                return isCurrent;
            });
        }

        /// <summary>
        /// Sends one request right away; the running timer sees the cleared flag on its next tick
        /// and stops without sending.
        /// </summary>
        public void StopRalleroSend()
        {
            _timerIsActive = false;
            SendToRallero();
        }

        /// <summary>
        /// Uses the enum name as the event name; the remote target is always set, and the debugger
        /// is added only when logToConsole is true.
        /// </summary>
        public void Log(RalleroEventType eventType, string message = "N/A", bool logToConsole = false)
        {
            var logTarget = logToConsole ? LogTarget.Debugger | LogTarget.Remote : LogTarget.Remote;
            base.Log(eventType.ToString(), message, null, null, logTarget, LogTarget.None);
        }

        /// <summary>
        /// Stops the timer around the reload and restarts it only if it was running, so the
        /// restarted timer gets a new generation.
        /// </summary>
        public async Task ResetTenantAndApplicationName()
        {
            var startedWithTimerIsActive = _timerIsActive;
            if (_timerIsActive)
                StopRalleroSend();
            var userInfo = App.AuthService.UserInfo;
            CurrentUser = await App.ChatUserService.GetUser(userInfo.UserId);
            var tenant =
                await App.PlatformTenantService.GetTenant(userInfo.JalverixAdmin ? SandboxTenantId : userInfo.TenantId);
            RalleroConfiguration.RalleroSubSource = ReferralManager.Name;
            // A tenant lookup that returns null leaves TenantName null, and StartRalleroSend
            // will reload it again on its next call.
            TenantName = tenant?.Name;

            if (startedWithTimerIsActive)
                await StartRalleroSend();
        }

        #region AppLogger Overrides

        /// <summary>
        /// Base handling runs first; the Rallero step also needs the service to report itself
        /// available.
        /// </summary>
        protected override void LogToNetsmart(AppLogEntry appLogEntry)
        {
            base.LogToNetsmart(appLogEntry);

            if (appLogEntry == null) return;
            if (RalleroService.IsAvailable())
            {
                IDictionary<string, string> logParameters = new Dictionary<string, string>();
                // The entry's parameters are copied into a new dictionary, so the keys added below
                // do not change the entry itself.
                if (appLogEntry.LogParameters?.Count > 0)
                    logParameters = appLogEntry.LogParameters?.ToDictionary(value => value.Key,
                        value => value.Value);

                // SafeSetValue keeps any non-blank value the entry already had, so a caller's own
                // "Email" wins over CurrentUser's UserName; a null UserInfo gives an empty UserID.
                SafeSetValue(logParameters, "AppMode", AppSettings.AppMode.ToString());
                SafeSetValue(logParameters, TenantNameCategory, TenantName);
                SafeSetValue(logParameters, "Email", CurrentUser?.UserName);
                SafeSetValue(logParameters, "UserID", App.AuthService.UserInfo?.UserId.ToString() ?? "");

                // Entries carrying an exception use the exception overload, which is not passed
                // Name or Message.
                if (appLogEntry.Exception != null)
                    RalleroService.Log(appLogEntry.Exception, logParameters);
                else
                    RalleroService.Log(appLogEntry.Name, appLogEntry.Message, logParameters);
            }
        }

        #endregion AppLogger Overrides

        #region Helper Methods

        /// <summary>
        /// Adds a missing key with null, then fills it when blank or when shouldOverwrite is set.
        /// Example: an existing "Email" of "" takes the new value, while "x" stays "x".
        /// </summary>
        private void SafeSetValue(IDictionary<string, string> logParams, string key, string value,
            bool shouldOverwrite = false)
        {
            if (!logParams.ContainsKey(key))
                logParams.Add(key, null);
            if (string.IsNullOrWhiteSpace(logParams[key]) || shouldOverwrite)
                logParams[key] = value;
        }

        /// <summary>
        ///     Sends a message to the Rallero service
        /// </summary>
        private void SendToRallero()
        {
            // The message name is the same one set as SendLogEventName in RalleroConfiguration.
            MessagingCenter.Send<object>(this, ViewModelMessageNames.SendRalleroEvent);
        }

        #endregion Helper Methods
    }
}
