/*
 * Builds the view shown for each tag suggestion: a white block with a one-unit grey divider above
 * a 50-unit-high row holding a person icon and a name label bound to PersonName. Tapping the row
 * runs the page's SuggestionTapped command with the item as its parameter. Fonts come from
 * FindStaticResource, which looks in page resources before application resources. The nested
 * loader needs its page field set before it can build a view.
 */
using System.Collections.Immutable;
using PlatformChat.Models;
using PlatformChat.Models.User;
using PlatformChat.Utility;
using PlatformChat.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PlatformChat
{
    public partial class ChatMessagesPage : ContentPage
    {
        private DataTemplate CreateSuggestionTemplate()
        {
            // The factory lambda runs once per created view, so each suggestion item gets its own
            // controls and gesture recognizer.
            return new DataTemplate(() =>
            {
                var container = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    BackgroundColor = Color.White,
                    Padding = new Thickness(0, 0, 0, 0)
                };

                container.Children.Add(new BoxView
                {
                    HeightRequest = 1,
                    BackgroundColor = new Color(0.8, 0.8, 0.8, 1)
                });

                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 50,
                    BackgroundColor = Color.White,
                    Padding = new Thickness(5, 0, 0, 0)
                };

                var tapGesture = new TapGestureRecognizer();
                // FindAncestor makes the page object itself the source, so SuggestionTapped is
                // read from ChatMessagesPage rather than the item's binding context; it resolves
                // only once the row is inside that page's visual tree.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("SuggestionTapped",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ChatMessagesPage))));
                // The path "." passes the row's whole binding context, the suggestion item, to the
                // command.
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                row.GestureRecognizers.Add(tapGesture);

                var personIcon = new Label
                {
                    StyleId = "PersonIcon",
                    MinimumWidthRequest = 30,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 30,
                    Text = FontAwesomeIcons.CircledPersonIcon,
                    FontFamily = FindStaticResource("AppFontAwesomeSolid") as string
                };
                row.Children.Add(personIcon);

                var personName = new Label();
                personName.SetBinding(Label.TextProperty, "PersonName");
                personName.FontFamily = FindStaticResource("AppBoldFontFamily") as string;
                personName.VerticalOptions = LayoutOptions.CenterAndExpand;
                personName.TextColor = Color.Black;
                row.Children.Add(personName);

                container.Children.Add(row);
                return container;
            });
        }

        private object FindStaticResource(string key)
        {
            // Page-level resources shadow application-level entries with the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        private class TaggableUserTemplateLoader
        {
            public ChatMessagesPage page;

            /// <summary>
            /// Each call builds a new template and one new view tree from it.
            /// </summary>
            public object LoadDataTemplate() => page.CreateSuggestionTemplate().CreateContent();
        }
    }

}
