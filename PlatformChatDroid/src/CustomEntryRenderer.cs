/*
 * Registers a renderer for every Xamarin.Forms Entry on Android that adds nothing to the stock
 * EntryRenderer beyond its constructor.
 */
using Android.Content;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(PlatformChat.Droid.CustomEntryRenderer))]

namespace PlatformChat.Droid
{
    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Context context) : base(context)
        {
        }
    }
}
