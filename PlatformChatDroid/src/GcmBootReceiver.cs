/*
 * Receives the device boot broadcast and passes it to GcmIntentService, which holds a wake lock
 * while it handles it; any other action is ignored.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace PlatformChat.Droid
{
    [BroadcastReceiver]
    [IntentFilter(new[] { Android.Content.Intent.ActionBootCompleted })]
    public class GcmBootReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent?.Action != Android.Content.Intent.ActionBootCompleted)
            {
                return;
            }

            GcmIntentService.RunIntentInService(context, intent);
            SetResult(Result.Ok, null, null);
        }
    }
}
