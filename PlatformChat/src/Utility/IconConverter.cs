/*
 * Binding converter that turns a glyph string into a large FontImageSource drawn with the font
 * family named by the AppFontAwesomeSolid app resource; it also serves as its own XAML markup
 * extension.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat.Utility
{
    public class IconConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var imageSource = new FontImageSource
            {
                FontFamily = Application.Current.Resources["AppFontAwesomeSolid"] as string,
                Glyph = (string)value
            };
            imageSource.Size = Device.GetNamedSize(NamedSize.Large, imageSource);
            return imageSource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning the instance lets XAML use the converter inline without declaring it as a
        /// resource.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
