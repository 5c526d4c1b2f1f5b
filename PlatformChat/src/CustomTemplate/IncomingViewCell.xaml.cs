/*
 * A ContentView whose layout comes from XAML, compiled at build time rather than parsed at
 * runtime.
 */
using PlatformChat.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat.CustomTemplate
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncomingViewCell : ContentView
    {
        public IncomingViewCell()
        {
            // Builds the child elements declared in the XAML, so it must run before any of them
            // are used.
            InitializeComponent();
        }
    }
}
