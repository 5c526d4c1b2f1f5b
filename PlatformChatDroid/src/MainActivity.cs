using Android.App;
using Android.OS;

namespace PlatformChat.Droid
{
    [Activity(Label = "PlatformChat", Icon = "@drawable/icon", MainLauncher = true)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        internal const string NotificationChannelId = "com.jalverix.platform.platformchat.notification";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Android drops notifications on a channel that was never created.
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(
                new NotificationChannel(NotificationChannelId, "Chat messages", NotificationImportance.Default));

            LoadApplication(new App());
        }
    }
}
