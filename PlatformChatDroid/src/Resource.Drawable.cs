#pragma warning disable 1591

namespace PlatformChat.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            // aapt resource value: 0x7f080000
            public const int icon = 2131230720;
        }
    }
}
#pragma warning restore 1591
