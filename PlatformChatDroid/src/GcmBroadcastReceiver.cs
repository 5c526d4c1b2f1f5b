/*
 * Receives push broadcasts for the app's package category, from senders holding the C2DM SEND
 * permission, and forwards each intent unchanged to GcmIntentService. The receiver itself does no
 * filtering by action.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace PlatformChat.Droid
{
    [BroadcastReceiver(Permission = "com.google.android.c2dm.permission.SEND")]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.RECEIVE" }, Categories = new[] { "com.jalverix.platform.platformchat" })]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.REGISTER" }, Categories = new[] { "com.jalverix.platform.platformchat" })]
    [IntentFilter(new[] { "com.google.android.gcm.intent.RETRY" }, Categories = new[] { "com.jalverix.platform.platformchat" })]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" }, Categories = new[] { "com.jalverix.platform.platformchat" })]
    public class GcmBroadcastReceiver : BroadcastReceiver
    {
        private const string Tag = "PushHandlerBroadcastReceiver";

        public override void OnReceive(Context context, Intent intent)
        {
            // Gcm just got a new message. Start IntentService immediately.
            GcmIntentService.RunIntentInService(context, intent);
            // In the service, only the REGISTER, RECEIVE and MESSAGING_EVENT actions lead to work;
            // a RETRY intent only releases the wake lock.
            SetResult(Result.Ok, null, null);
        }
    }
}
