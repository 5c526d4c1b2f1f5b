// Stand-in for the Syncfusion SfAvatarView control: the properties the message template sets (no drawing).
using Xamarin.Forms;

namespace Syncfusion.XForms.AvatarView
{
    public enum ContentType
    {
        Default
    }

    public class SfAvatarView : View
    {
        public double CornerRadius { get; set; }

        public Color BorderColor { get; set; }

        public ContentType ContentType { get; set; }
    }
}
