// Stand-in for the Xam.Shell.Badge library: the attached badge properties a Shell tab carries (no drawing).
using Xamarin.Forms;

namespace Xam.Shell.Badge
{
    public static class Badge
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.CreateAttached("Text", typeof(string), typeof(Badge), null);

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(Badge), Color.Default);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.CreateAttached("TextColor", typeof(Color), typeof(Badge), Color.Default);

        public static string GetText(BindableObject element) => (string)element.GetValue(TextProperty);

        public static void SetText(BindableObject element, string value) => element.SetValue(TextProperty, value);

        public static Color GetBackgroundColor(BindableObject element) => (Color)element.GetValue(BackgroundColorProperty);

        public static void SetBackgroundColor(BindableObject element, Color value) => element.SetValue(BackgroundColorProperty, value);

        public static Color GetTextColor(BindableObject element) => (Color)element.GetValue(TextColorProperty);

        public static void SetTextColor(BindableObject element, Color value) => element.SetValue(TextColorProperty, value);
    }
}
