/*
 * Resource dictionary whose entries are loaded from its paired XAML by InitializeComponent.
 */
namespace PlatformChat.Themes
{
    using Xamarin.Forms;

    public partial class LightTheme : global::Xamarin.Forms.ResourceDictionary
    {
        public LightTheme()
        {
            this.InitializeComponent();
        }
    }
}
