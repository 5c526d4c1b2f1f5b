/*
 * Builds, in code, the view for one chat participant row: a person icon beside two stacked labels
 * bound to PersonName and UserName, followed by a thin divider. Fonts come from resource keys
 * resolved by FindResource, which checks the page's resources first and then the application's.
 * ParticipantTemplateLoader wraps the builder so that each call yields a fresh view, and its page
 * field must be set before that call.
 */
using PlatformChat.Utility;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PlatformChat
{
    public partial class ChatMessagesPage : ContentPage
    {
        /// <summary>
        /// Bindings carry no source here, so the labels show data only after the returned view's
        /// BindingContext is set to a participant item.
        /// </summary>
        private View LoadUserTemplate()
        {
            var iconLabel = new Label
            {
                MinimumWidthRequest = 30.0,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 30.0,
                TextColor = Color.Black,
                Text = FontAwesomeIcons.CircledPersonIcon,
                FontFamily = (string)FindResource("AppFontAwesomeSolid")
            };

            var personNameLabel = new Label
            {
                FontFamily = (string)FindResource("AppBoldFontFamily"),
                MaxLines = 1,
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            personNameLabel.SetBinding(Label.TextProperty, new Binding("PersonName"));

            var userNameLabel = new Label
            {
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                FontSize = 14.0,
                TextColor = Color.Black,
                FontFamily = (string)FindResource("AppLightFontFamily")
            };
            // This binding targets FormattedText, not Text.
            userNameLabel.SetBinding(Label.FormattedTextProperty, new Binding("UserName"));

            var namesLayout = new StackLayout
            {
                Spacing = 6.0,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            namesLayout.Children.Add(personNameLabel);
            namesLayout.Children.Add(userNameLabel);

            var rowLayout = new StackLayout
            {
                Margin = new Thickness(20.0, 10.0, 10.0, 10.0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 20.0
            };
            rowLayout.Children.Add(iconLabel);
            rowLayout.Children.Add(namesLayout);

            var divider = new BoxView
            {
                HeightRequest = 1.0,
                BackgroundColor = new Color(0.8, 0.8, 0.8, 1.0),
                VerticalOptions = LayoutOptions.End
            };

            var stackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            stackLayout.Children.Add(rowLayout);
            stackLayout.Children.Add(divider);
            return stackLayout;
        }

        private object FindResource(string key)
        {
            // Page-level entries win over application entries that share the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        private class ParticipantTemplateLoader
        {
            public ChatMessagesPage page;

            /// <summary>
            /// Each call builds new controls, so rows never share view instances.
            /// </summary>
            public object LoadDataTemplate() => page.LoadUserTemplate();
        }
    }
}
