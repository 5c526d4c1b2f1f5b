// Stand-in for the Syncfusion SfComboBox's settings, enums and event arguments, as the app's XAML and renderer use them.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public enum MultiSelectMode
    {
        None,
        Token
    }

    public enum TokensWrapMode
    {
        Wrap
    }

    public enum SuggestionMode
    {
        Contains
    }

    public enum DeleteButtonPlacement
    {
        Left,
        Trailing
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(object value)
        {
            Value = value;
        }

        /// <summary>
        /// The chosen item; in Token mode a list of the chosen items.
        /// </summary>
        public object Value { get; }
    }

    public class FocusChangedEventArgs : EventArgs
    {
        public FocusChangedEventArgs(bool hasFocus)
        {
            HasFocus = hasFocus;
        }

        public bool HasFocus { get; }
    }

    public class DropDownButtonSettings
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public View View { get; set; }
    }

    public class TokenSettings
    {
        public double FontSize { get; set; }

        public Color BackgroundColor { get; set; }

        public Color TextColor { get; set; }

        public Color SelectedBackgroundColor { get; set; }

        public string FontFamily { get; set; }

        public Color DeleteButtonColor { get; set; }

        public bool IsCloseButtonVisible { get; set; }

        public double CornerRadius { get; set; }

        public DeleteButtonPlacement DeleteButtonPlacement { get; set; }
    }
}
