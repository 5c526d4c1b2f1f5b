// Stand-in for Android's Android.App types (activities, services, notifications, pending intents) as part 003 calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Application
    {
        protected Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer)
        {
        }

        public static Context Context => AndroidHost.Host.ApplicationContext;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void Start() => OnStart();

        internal void Resume() => OnResume();

        internal void Pause() => OnPause();
    }

    public abstract class Service : Context
    {
    }

    public abstract class IntentService : Service
    {
        protected abstract void OnHandleIntent(Intent intent);

        internal void HandleIntent(Intent intent) => OnHandleIntent(intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000
    }

    public class PendingIntent
    {
        private static readonly List<(int RequestCode, PendingIntent Pending)> Issued = new List<(int, PendingIntent)>();

        private PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// The intent it starts (stand-in only: Android keeps it hidden).
        /// </summary>
        public Intent Intent { get; }

        /// <summary>
        /// As Android: an equal intent under the same request code gives the same pending intent; UpdateCurrent replaces its extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (Issued)
            {
                var existing = Issued.FirstOrDefault(p => p.RequestCode == requestCode && p.Pending.Intent.FilterEquals(intent)).Pending;
                if (existing == null)
                {
                    existing = new PendingIntent(intent);
                    Issued.Add((requestCode, existing));
                }
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                {
                    existing.Intent.ReplaceExtras(intent);
                }
                return existing;
            }
        }
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; set; }

        public NotificationImportance Importance { get; }
    }

    public class Notification
    {
        public string ChannelId { get; private set; }

        public string ContentTitle { get; private set; }

        public string ContentText { get; private set; }

        public PendingIntent ContentIntent { get; private set; }

        public bool AutoCancel { get; private set; }

        public NotificationDefaults Defaults { get; private set; }

        public int SmallIcon { get; private set; }

        public Net.Uri Sound { get; private set; }

        public class Builder
        {
            private readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId)
            {
                _notification.ChannelId = channelId;
            }

            public Builder SetAutoCancel(bool autoCancel) => Set(n => n.AutoCancel = autoCancel);

            public Builder SetContentIntent(PendingIntent intent) => Set(n => n.ContentIntent = intent);

            public Builder SetContentTitle(string title) => Set(n => n.ContentTitle = title);

            public Builder SetContentText(string text) => Set(n => n.ContentText = text);

            public Builder SetDefaults(NotificationDefaults defaults) => Set(n => n.Defaults = defaults);

            public Builder SetSmallIcon(int icon) => Set(n => n.SmallIcon = icon);

            public Builder SetSound(Net.Uri sound) => Set(n => n.Sound = sound);

            public Notification Build() => (Notification)_notification.MemberwiseClone();

            private Builder Set(Action<Notification> set)
            {
                set(_notification);
                return this;
            }
        }
    }

    public class NotificationManager
    {
        private readonly Dictionary<string, NotificationChannel> _channels = new Dictionary<string, NotificationChannel>();
        private readonly Dictionary<int, Notification> _notifications = new Dictionary<int, Notification>();

        /// <summary>
        /// The notifications showing, by id (stand-in only: Android's status bar).
        /// </summary>
        public IReadOnlyDictionary<int, Notification> Notifications
        {
            get
            {
                lock (_notifications)
                    return new Dictionary<int, Notification>(_notifications);
            }
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (_channels)
                _channels[channel.Id] = channel;
        }

        public NotificationChannel GetNotificationChannel(string channelId)
        {
            lock (_channels)
                return _channels.TryGetValue(channelId, out var channel) ? channel : null;
        }

        /// <summary>
        /// As Android: a notification on a channel that was never created is dropped.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            if (notification.ChannelId == null || GetNotificationChannel(notification.ChannelId) == null)
            {
                Console.Error.WriteLine($"NotificationManager: no channel \"{notification.ChannelId}\", notification {id} dropped");
                return;
            }
            lock (_notifications)
                _notifications[id] = notification;
        }

        public void CancelAll()
        {
            lock (_notifications)
                _notifications.Clear();
        }
    }
}
