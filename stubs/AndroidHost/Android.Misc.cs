// Stand-in for the smaller Android namespaces part 003 calls: Media, Net, Provider, Graphics, Views, Widget and Runtime (no drawing).
using System;
using Android.Content;

namespace Android.Net
{
    public class Uri
    {
        private readonly string _value;

        private Uri(string value)
        {
            _value = value;
        }

        public static Uri Parse(string value) => new Uri(value);

        public override string ToString() => _value;
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public static class RingtoneManager
    {
        public static Net.Uri GetDefaultUri(RingtoneType type) =>
            Net.Uri.Parse("content://settings/system/" + type.ToString().ToLowerInvariant() + "_sound");
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// The resolver argument is ignored and the value comes from the host; Android reads it
            /// through the given ContentResolver.
            /// </summary>
            public static string GetString(ContentResolver resolver, string name) => AndroidHost.Host.GetSecureSetting(name);
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a = 255)
        {
            R = (byte)Math.Clamp(r, 0, 255);
            G = (byte)Math.Clamp(g, 0, 255);
            B = (byte)Math.Clamp(b, 0, 255);
            A = (byte)Math.Clamp(a, 0, 255);
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public byte A { get; }

        public static Color White => new Color(255, 255, 255);

        public static Color LightGray => new Color(211, 211, 211);

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        public override string ToString() => $"#{ToArgb():X8}";
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
    }

    public class GradientDrawable : Drawable
    {
        public Color FillColor { get; private set; }

        public Color StrokeColor { get; private set; }

        public int StrokeWidth { get; private set; }

        /// <summary>
        /// Only records the color; Android's GradientDrawable also invalidates itself so that it is
        /// redrawn.
        /// </summary>
        public void SetColor(Color color) => FillColor = color;

        public void SetStroke(int width, Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Unspecified = 0,
        ActionDone = 6
    }
}

namespace Android.Views
{
    /// <summary>
    /// A native view with padding, background and focus; one view in the window holds focus at a time.
    /// </summary>
    public class View
    {
        private static View _focused;

        public View(Context context)
        {
            Context = context;
        }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public Context Context { get; }

        public Graphics.Drawables.Drawable Background { get; set; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public bool IsFocused => _focused == this;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        /// <summary>
        /// Always takes focus and returns true; Android refuses, returning false, when the view is
        /// not focusable or not visible.
        /// </summary>
        public bool RequestFocus()
        {
            var previous = _focused;
            if (previous == this)
                return true;
            _focused = this;
            previous?.FocusChange?.Invoke(previous, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public void ClearFocus()
        {
            if (_focused != this)
                return;
            _focused = null;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        private string _text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler TextChanged;

        public string Text
        {
            get => _text;
            set
            {
                // Setting the same text raises no TextChanged here; Android's setText notifies
                // text watchers even when the text is unchanged.
                if (_text == (value ?? string.Empty))
                    return;
                _text = value ?? string.Empty;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string Hint { get; set; }

        public Views.InputMethods.ImeAction ImeOptions { get; set; }

        public string ImeActionLabel { get; private set; }

        public Views.InputMethods.ImeAction ImeActionId { get; private set; }

        public void SetImeActionLabel(string label, Views.InputMethods.ImeAction actionId)
        {
            ImeActionLabel = label;
            ImeActionId = actionId;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Android updates library resource ids here; the host loads no library resources, so there is nothing to update.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
