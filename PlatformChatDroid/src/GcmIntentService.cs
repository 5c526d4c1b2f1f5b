/*
 * Background service that handles push intents forwarded by the receivers under a shared partial
 * wake lock. RunIntentInService acquires the lock and starts the service. OnHandleIntent sends
 * registration intents to store the token and message intents to a notification, then releases the
 * lock in finally. Notifications are shown only while the app is not in the foreground, and they
 * open MainActivity for the message's thread.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Widget;
using System;
using PlatformChat.Service;

namespace PlatformChat.Droid
{
    [Service(Enabled = true)]
    public class GcmIntentService : IntentService
    {
        /// <summary>
        /// Guards the creation and release of the single static wake lock that all callers share.
        /// </summary>
        static readonly object Lock = new object();
        static PowerManager.WakeLock _wakeLock;

        IDeviceInstallationService _deviceInstallationService;
        /// <summary>
        /// Resolved from ServiceContainer on first use and then cached.
        /// </summary>
        public IDeviceInstallationService DeviceInstallationService => _deviceInstallationService ??
            (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());

        
        public static void RunIntentInService(Context context, Intent intent)
        {
            lock (Lock)
            {
                if (_wakeLock == null)
                {
                    var powerManager = PowerManager.FromContext(context);
                    _wakeLock = powerManager?.NewWakeLock(WakeLockFlags.Partial, "CareChat WakeLock Tag");
                }
            }

            // Android wake locks are reference-counted by default, so each Acquire here is paired
            // with one Release in OnHandleIntent.
            _wakeLock?.Acquire();
            // Retargets the incoming broadcast intent at this service while keeping its action and
            // extras.
            intent.SetClass(context, typeof(GcmIntentService));
            context.StartService(intent);

        }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                string action = intent.Action;

                if (action?.Equals("com.google.android.c2dm.intent.REGISTER") == true)
                {
                    HandleRegistration(intent);
                }
                else if (action?.Equals("com.google.android.c2dm.intent.RECEIVE") == true || action?.Equals("com.google.firebase.MESSAGING_EVENT") == true)
                {
                    HandleMessage(intent);
                }
            }
            finally
            {
                lock (Lock)
                {
                    if (_wakeLock != null && _wakeLock.IsHeld)
                    {
                        _wakeLock.Release();
                    }
                }
            }
        }

        void HandleRegistration(Intent intent)
        {
            string token = intent.GetStringExtra("device_identifier");
            string error = intent.GetStringExtra("error");
            // The token is stored only when there is no error extra; otherwise the previous token
            // stays as it was.
            if (string.IsNullOrEmpty(error))
            {
                DeviceInstallationService.Token = token;
            }
        }

        void HandleMessage(Intent intent)
        {
            if (!App.IsInForeground)
            {
                var extras = intent.Extras;
                var title = extras?.GetString("title") ?? "Brirevia CareChat";
                // The body is taken from "body", then "message", then "default"; if none is
                // present it is null.
                var body = extras?.GetString("body") ?? extras?.GetString("message") ?? extras?.GetString("default");
                var threadId = extras?.GetString("thread-id") ?? "0";
                ShowNotification(title, body, threadId);
            }
        }

        void ShowNotification(string title, string body, string threadId)
        {
            Intent intent = new Intent(this, typeof(MainActivity));
            // The extra uses the title as its key and the body as its value.
            intent.PutExtra(title, body);
            // The thread id is carried as the action, so pending intents for different threads
            // stay distinct.
            intent.SetAction(threadId);

            // Request code 0 with UpdateCurrent gives one pending intent per thread id (the action),
            // whose extras are replaced by that thread's latest message.
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);
            Notification.Builder notificationBuilder = new Notification.Builder(this, MainActivity.NotificationChannelId)
                       .SetAutoCancel(true)
                       .SetContentIntent(pendingIntent)
                       .SetContentTitle(title)
                       .SetContentText(body)
                        .SetDefaults(NotificationDefaults.Sound | NotificationDefaults.Vibrate)
                       .SetSmallIcon(Resource.Drawable.icon)
                       .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
            NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            // A random id makes each message a separate notification instead of replacing the
            // previous one.
            notificationManager?.Notify(new Random().Next(), notificationBuilder.Build());
        }
    }
}
