// Stand-in for the Syncfusion SfTextInputLayout control: a container holding the Entry it wraps (no drawing).
using Xamarin.Forms;

namespace Syncfusion.XForms.TextInputLayout
{
    public enum ContainerType
    {
        Filled
    }

    public class SfTextInputLayout : ContentView
    {
        public ContainerType ContainerType { get; set; }

        public bool EnablePasswordVisibilityToggle { get; set; }
    }
}
