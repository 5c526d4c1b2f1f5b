using Xamarin.Forms;
using PlatformChat;
using Syncfusion.XForms.ComboBox;

namespace PlatformChat
{
    /// <summary>
    /// Custom combobox that extends the <see cref="Syncfusion.XForms.ComboBox.SfComboBox"/> class
    /// </summary>
    public class CustomComboBox : SfComboBox
    { }
}
