// Stand-in for the Syncfusion combo box's Android renderer: its native control with the inner edit text, and focus
// reported to the Forms SfComboBox (no drawing).
using Android.Content;
using Android.Widget;
using Syncfusion.XForms.Android.ComboBox;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SfComboBox), typeof(SfComboBoxRenderer))]

namespace Syncfusion.XForms.Android.ComboBox
{
    public class SfComboBoxRenderer : ViewRenderer<SfComboBox, ComboBoxView>
    {
        public SfComboBoxRenderer(Context context) : base(context)
        {
        }

        protected override ComboBoxView CreateNativeControl() => new ComboBoxView(Context);

        protected override void OnNativeFocusChanged(bool hasFocus)
        {
            base.OnNativeFocusChanged(hasFocus);
            Element.RaiseFocusChanged(hasFocus);
        }
    }

    /// <summary>
    /// The native combo box: a view that holds the edit text the user types into.
    /// </summary>
    public class ComboBoxView : global::Android.Views.View
    {
        private readonly EditText _autoEditText;

        public ComboBoxView(Context context) : base(context)
        {
            _autoEditText = new EditText(context);
        }

        public EditText GetAutoEditText() => _autoEditText;
    }
}
