/*
 * Builds the app's shared services, logging and login flow, and signs the user out after a long
 * background stay or a logout event. The constructor shows the login page, creates each chat, auth
 * and tenant service as a static property, then wires up Rallero logging. The sleep and resume
 * handlers record when the app left the foreground and compare the elapsed time with a fixed
 * interval. They either log the user out or send a resume event. Logging is stopped on sleep or
 * logout and restarted on each resume.
 */
using Netsmart.Essentials.Rigging;
using Newtonsoft.Json;
using PlatformChat.Service;
using PlatformChat.Themes;
using System;
using System.Threading.Tasks;
using Syncfusion.Licensing;
using Xamarin.Forms;
using PlatformChat.Models.Utility;
using PlatformChat.Models;
using Rallero.SDK.DCS2.Core;
using Rallero.SDK.DCS2.Core.Models;
using Netsmart.Essentials.Interfaces;
using Netsmart.Essentials.Xam.Rallero.Interfaces;
using Xamarin.Forms.Xaml;
using Netsmart.Essentials.Xam.Rallero.Rigging;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// True after OnStart or OnResume and false after OnSleep, so other code can check whether
        /// the app is visible.
        /// </summary>
        public static bool IsInForeground { get; private set; }
        public static AppEventService AppEventService { get; private set; }
        public static AuthorizationService AuthService { get; private set; }
        public static ChatService ChatService { get; private set; }
        public static ChatMessageService ChatMessageService { get; private set; }
        public static ChatNotificationService ChatNotificationService { get; private set; }
        public static ChatUserService ChatUserService { get; private set; }
        public static ChatParticipantService ChatParticipantService { get; private set; }
        public static PlatformTenantService PlatformTenantService { get; set; }
        public static RalleroLoggingService RalleroLoggingService { get; private set; }

        /// <summary>
        /// 15 minutes, which is 900,000 ms. OnResume compares the background duration against this.
        /// </summary>
        private readonly double _logOutIntervalInMs;
        /// <summary>
        /// UTC Unix time in milliseconds, set in OnSleep. OnResume subtracts it from the current
        /// time.
        /// </summary>
        private long _suspendTime;

        public App()
        {
            this._logOutIntervalInMs = TimeSpan.FromMinutes(15).TotalMilliseconds;

            InitializeComponent();
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // The login page is the first page, and LogOutUser returns to a new instance of it.
            MainPage = new LoginPage();

            AuthService = new AuthorizationService();
            ChatService = new ChatService();
            ChatMessageService = new ChatMessageService();
            ChatNotificationService = new ChatNotificationService();
            ChatUserService = new ChatUserService();
            ChatParticipantService = new ChatParticipantService();
            AppEventService = new AppEventService();
            PlatformTenantService = new PlatformTenantService();

            ISerializer serializer = new Serializer();
            IRalleroService ralleroService = new RalleroService(RalleroLoggingService.RalleroConfiguration, serializer);
            RalleroLoggingService = new RalleroLoggingService(new AppSettings
            {
                AppMode = Netsmart.Essentials.Enumerations.AppMode.LIVE,
                UseConsoleLogger = true,
                UseAppCenterLogger = true,
                UseNetsmartLogger = true
            }, ralleroService);

            // When AppEventService publishes AppLogOut, log sending stops before the user is sent
            // back to login.
            MessagingCenter.Subscribe<AppEventService>(this, AppEventType.AppLogOut, (sender) =>
            {
                RalleroLoggingService.StopRalleroSend();
                LogOutUser();
            }, null);
        }

        /// <summary>
        /// Returns true only when a MainPage exists, user info is present and it has not expired;
        /// every other case returns false.
        /// </summary>
        public static bool ShouldRedirectFromPushNotification()
        {
            // only redirect from notification if the main page is already initialized
            var mainPage = Application.Current?.MainPage;
            if (mainPage != null)
            {
                // user is logged in -- no need to redirect
                if (AuthService?.UserInfo != null)
                {
                    return !AuthService.UserInfo.IsExpired();
                }
            }
            return false;
        }

        protected override void OnStart()
        {
            App.IsInForeground = true;
        }

        protected override void OnSleep()
        {
            App.IsInForeground = false;
            // Using UTC milliseconds on both sides keeps the difference independent of time zone.
            _suspendTime = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
            // Log sending pauses in the background and restarts in OnResume.
            RalleroLoggingService.StopRalleroSend();
        }

        protected override void OnResume()
        {
            App.IsInForeground = true;
            long currentTimeMilliSeconds = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();

            // If the time between suspending the app and resuming exceeds 15 minutes, the user is logged out
            if (currentTimeMilliSeconds - _suspendTime > _logOutIntervalInMs)
            {
                // For example, a sleep at 1,000,000 ms and a resume at 1,900,001 ms gives 900,001,
                // which is above 900,000, so the user is logged out. A gap of exactly 900,000
                // resumes normally.
                LogOutUser();
            }
            else
            {
                // App was out of focus for less than 15 minutes
                AppEventService.SendAppResumeEvent();
            }
            // Runs on a thread-pool task whichever branch was taken, so the resume handler does
            // not wait for it.
            Task.Run(() => RalleroLoggingService.StartRalleroSend());
        }

        /// <summary>
        /// Because it is async void, callers continue before the navigation finishes.
        /// </summary>
        private async void LogOutUser()
        {
            // Only force pop to logon page if they aren't already on the logon page
            if (App.Current.MainPage.GetType().ToString() == AppShell.MainAppNavigationName)
            {
                // This only runs when MainPage's type name equals AppShell.MainAppNavigationName,
                // so it is skipped on the login page. The stack is popped without animation before
                // the shell's resources are cleared and the page is replaced.
                await App.Current.MainPage.Navigation.PopToRootAsync(false);
                var shell = App.Current.MainPage as AppShell;
                shell.ClearResources();
                Application.Current.MainPage = new LoginPage();
            }
        }
    }
}
