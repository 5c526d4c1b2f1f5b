using Xamarin.Forms;

namespace PlatformChat
{
    /// <summary>
    /// Custom editor that extends the <see cref="Xamarin.Forms.Editor"/> class
    /// </summary>
    public class CustomEditor : Editor
    {
        /// <summary>
        /// Parent UI element of the editor
        /// </summary>
        public Grid ParentElement { get; set; }

        /// <summary>
        /// Original height of the chat view
        /// </summary>
        public double ChatOriginalHeight { get; set; }

        /// <summary>
        /// Indicates if the editor should keep open
        /// </summary>
        public bool KeepOpen
        {
            // A null default on a value type is read back as false, so the unboxing cast holds
            // before any value is set.
            get { return (bool) GetValue(KeepOpenProperty); }
            set { SetValue(KeepOpenProperty, value); }
        }

        /// <summary>
        /// Indicates if the keyboard should close
        /// </summary>
        public bool CloseKeyboard
        {
            // Like KeepOpen, this reads false until it is set or bound.
            get { return (bool) GetValue(CloseKeyboardProperty); }
            set { SetValue(CloseKeyboardProperty, value); }
        }

        /// <summary>
        /// Size of the chat view
        /// </summary>
        public (double viewHeight, double contentHeight) ChatView
        {
            // The tuple element names are not part of the stored type, so the cast works against
            // any ValueTuple<double, double>. With the null default on a value type, the unset
            // value reads back as (0, 0).
            get { return ((double viewHeight, double contentHeight)) GetValue(ChatViewProperty); }
            // The property is two-way, so a new size assigned here also flows back to a bound
            // source.
            set { SetValue(ChatViewProperty, value); }
        }

        /// <summary>
        /// Bindable property for <see cref="KeepOpen"/>
        /// </summary>
        /// <returns>Bindable property whose type is <see cref="bool"/> with public access</returns>
        public static readonly BindableProperty KeepOpenProperty = BindableProperty.Create(nameof(KeepOpen),
            typeof(bool), typeof(CustomEditor), null, BindingMode.TwoWay);

        /// <summary>
        /// Bindable property for <see cref="CloseKeyboard"/>
        /// </summary>
        /// <returns>Bindable property whose type is <see cref="bool"/> with public access</returns>
        public static readonly BindableProperty CloseKeyboardProperty = BindableProperty.Create(nameof(CloseKeyboard),
            typeof(bool), typeof(CustomEditor), null, BindingMode.TwoWay);

        /// <summary>
        /// Bindable property for <see cref="ChatView"/>
        /// </summary>
        /// <returns>Bindable property whose type is a tuple of two <see cref="double"/> values with public access</returns>
        public static readonly BindableProperty ChatViewProperty = BindableProperty.Create(nameof(ChatView),
            typeof((double, double)), typeof(CustomEditor), null, BindingMode.TwoWay);
    }
}
