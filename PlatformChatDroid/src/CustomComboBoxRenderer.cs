/*
 * Android renderer for the shared CustomComboBox control. It gives the native view a white fill
 * with a 2-pixel light-gray outline, an 8-pixel top padding and a Done key on its keyboard. When
 * the element's focus changes, the same drawable is restyled: the outline takes the app resource
 * "LighterBlueColor" while the control is focused, and goes back to gray otherwise. The focus
 * handler is kept in a field so it can be detached from an element the renderer stops showing.
 */
using Android.Graphics.Drawables;
using Syncfusion.XForms.Android.ComboBox;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(PlatformChat.CustomComboBox), typeof(PlatformChat.Droid.CustomComboBoxRenderer))]

namespace PlatformChat.Droid
{
    public class CustomComboBoxRenderer : SfComboBoxRenderer
    {
        private static readonly Color DefaultBackgroundColor = Color.White;
        private static readonly Color DefaultBorderColor = Color.LightGray;
        private const int StrokeWidthPx = 2;
        private const int TopPaddingPx = 8;
        private const string FocusColorKey = "LighterBlueColor";
        /// <summary>
        /// Holds the one handler currently attached, so OnElementChanged can remove exactly that
        /// delegate from the old element.
        /// </summary>
        private System.EventHandler<FocusChangedEventArgs> _focusChanged;

        public CustomComboBoxRenderer(Android.Content.Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<SfComboBox> e)
        {
            base.OnElementChanged(e);

            // The element this renderer leaves no longer drives its border.
            if (e.OldElement != null)
                e.OldElement.FocusChanged -= _focusChanged;

            if (this.Control != null && e.NewElement != null)
            {
                // Only the top padding changes; left, right and bottom keep the native control's
                // values.
                this.Control.SetPadding(this.Control.PaddingLeft, TopPaddingPx, this.Control.PaddingRight, this.Control.PaddingBottom);

                var textBoxBorder = new GradientDrawable();
                textBoxBorder.SetColor(DefaultBackgroundColor);
                textBoxBorder.SetStroke(StrokeWidthPx, DefaultBorderColor);

                this.Control.Background = textBoxBorder;

                // Assigning the lambda to the field within the subscription keeps the same
                // delegate instance that the later -= needs.
                e.NewElement.FocusChanged += _focusChanged = (sender, args) =>
                {
                    // The state comes from the native Control, not from args, so the outline
                    // follows the native view's focus at the moment the event fires.
                    if (Control.IsFocused)
                    {
                        try
                        {
                            // If the key is missing or its value is not a Xamarin.Forms Color,
                            // nothing is changed and the outline keeps its previous color.
                            if (Xamarin.Forms.Application.Current.Resources.TryGetValue(FocusColorKey, out var focusColorObj)
                                && focusColorObj is Xamarin.Forms.Color focusColor)
                            {
                                textBoxBorder.SetColor(DefaultBackgroundColor);
                                textBoxBorder.SetStroke(StrokeWidthPx, focusColor.ToAndroid());
                                this.Control.Background = textBoxBorder;
                            }
                        }
                        catch
                        {
                            // Any exception while reading or converting the resource falls back to
                            // the default gray outline.
                            textBoxBorder.SetColor(DefaultBackgroundColor);
                            textBoxBorder.SetStroke(StrokeWidthPx, DefaultBorderColor);
                            this.Control.Background = textBoxBorder;
                        }
                    }
                    else
                    {
                        textBoxBorder.SetColor(DefaultBackgroundColor);
                        textBoxBorder.SetStroke(StrokeWidthPx, DefaultBorderColor);
                        this.Control.Background = textBoxBorder;
                    }
                };

                // The options are set on the inner AutoEditText, the view that the soft keyboard
                // actually serves.
                this.Control.GetAutoEditText().ImeOptions = Android.Views.InputMethods.ImeAction.ActionDone;
                this.Control.GetAutoEditText().SetImeActionLabel("Done", Android.Views.InputMethods.ImeAction.ActionDone);
            }
        }
    }
}
