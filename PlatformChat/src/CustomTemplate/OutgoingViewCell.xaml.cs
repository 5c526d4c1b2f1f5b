/*
 * Code-behind for a content view whose layout is declared entirely in its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PlatformChat.Models;

namespace PlatformChat.CustomTemplate
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OutgoingViewCell : ContentView
    {

        public OutgoingViewCell()
        {
            // Builds the elements declared in the paired XAML; without this call the view would
            // have no content.
            InitializeComponent();
        }
    }
}
