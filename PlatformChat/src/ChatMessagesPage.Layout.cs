/*
 * Builds the chat page's visual tree in code: a title bar whose taps run commands bound on the
 * page, then two tabs, one for messages, @-tagging and input and one for participants.
 */
using PlatformChat.CustomTemplate;
using PlatformChat.Utility;
using PlatformChat.ViewModels;
using Syncfusion.XForms.TabView;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat
{
    public partial class ChatMessagesPage : ContentPage
    {
        private Grid ParentElement;
        private CustomScrollView ChatView;
        private CollectionView TaggableUserList;
        private StackLayout MessageInputLayout;
        private CustomEditor MessageBodyIOS;
        private Editor MessageBodyAndroid;
        private Label SendButton;

        private void InitializeComponent()
        {
            var negateBoolean = new InverseBooleanConverter();
            var messageTemplateSelector = new ChatCustomMessageTemplateSelector();

            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            BackgroundColor = FindResource<Color>("AppBackgroundColor");
            Resources.Add(new ResourceDictionary { { "NegateBoolean", negateBoolean } });
            Resources.Add(new ResourceDictionary { { "ChatCustomMessageTemplateSelector", messageTemplateSelector } });

            var backButtonBehavior = new BackButtonBehavior();
            backButtonBehavior.SetBinding(BackButtonBehavior.CommandProperty, "BackCommand");
            Shell.SetBackButtonBehavior(this, backButtonBehavior);

            var pageSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ChatMessagesPage));

            // Title bar
            var titleLayout = new StackLayout();
            var outsideTap = new TapGestureRecognizer();
            outsideTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("OutsideClick", source: pageSource));
            titleLayout.GestureRecognizers.Add(outsideTap);

            var titleGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });

            var titleLabel = new Label
            {
                Style = FindResource<Style>("ChatInfoHeader"),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                MaxLines = 1
            };
            Grid.SetColumn(titleLabel, 0);
            Grid.SetRow(titleLabel, 0);
            titleLabel.SetBinding(Grid.RowSpanProperty, "TitleFirstLineRowSpan");
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleGrid.Children.Add(titleLabel);

            var participantTitleLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Style = FindResource<Style>("LightChatInfoHeader"),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetColumn(participantTitleLabel, 0);
            Grid.SetRow(participantTitleLabel, 1);
            participantTitleLabel.SetBinding(IsVisibleProperty, "TitleSecondLineVisible");
            participantTitleLabel.SetBinding(Label.TextProperty, "ParticipantTitle");
            titleGrid.Children.Add(participantTitleLabel);

            var addParticipantsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 0
            };
            Grid.SetColumn(addParticipantsLayout, 1);
            Grid.SetRow(addParticipantsLayout, 0);
            Grid.SetRowSpan(addParticipantsLayout, 2);
            addParticipantsLayout.SetBinding(IsVisibleProperty, "IsAddParticipantsButtonVisible");
            var addParticipantsTap = new TapGestureRecognizer();
            addParticipantsTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("AddParticipants", source: pageSource));
            addParticipantsLayout.GestureRecognizers.Add(addParticipantsTap);
            addParticipantsLayout.Children.Add(new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 20,
                Text = FontAwesomeIcons.UserPlusIcon,
                FontSize = 20,
                FontFamily = FindResource<string>("AppFontAwesomeSolid"),
                TextColor = FindResource<Color>("AppPrimaryColor")
            });
            titleGrid.Children.Add(addParticipantsLayout);

            var notificationsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 0
            };
            Grid.SetColumn(notificationsLayout, 2);
            Grid.SetRow(notificationsLayout, 0);
            Grid.SetRowSpan(notificationsLayout, 2);
            var notificationsTap = new TapGestureRecognizer();
            notificationsTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ToggleNotifications", source: pageSource));
            notificationsLayout.GestureRecognizers.Add(notificationsTap);

            var notificationsOffLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 20,
                Text = FontAwesomeIcons.BellSlashIcon,
                FontSize = 20,
                FontFamily = FindResource<string>("AppFontAwesomeRegular"),
                TextColor = FindResource<Color>("AppPrimaryColor")
            };
            notificationsOffLabel.SetBinding(IsVisibleProperty, new Binding("NotificationsOn", converter: negateBoolean));
            notificationsLayout.Children.Add(notificationsOffLabel);

            var notificationsOnLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 20,
                Text = FontAwesomeIcons.BellIcon,
                FontSize = 20,
                FontFamily = FindResource<string>("AppFontAwesomeSolid"),
                TextColor = FindResource<Color>("AppPrimaryColor")
            };
            notificationsOnLabel.SetBinding(IsVisibleProperty, "NotificationsOn");
            notificationsLayout.Children.Add(notificationsOnLabel);
            titleGrid.Children.Add(notificationsLayout);

            titleLayout.Children.Add(titleGrid);
            Shell.SetTitleView(this, titleLayout);

            // Tabs
            var tabView = new SfTabView
            {
                BackgroundColor = FindResource<Color>("AppTertiaryColor")
            };
            tabView.SetValue(SfTabView.VisibleHeaderCountProperty, 2);
            tabView.SetBinding(SfTabView.EnableSwipingProperty, "EnableTabViewSliding");
            tabView.SetBinding(SfTabView.DisplayModeProperty, "HeaderDisplayMode");
            tabView.SelectionIndicatorSettings = new SelectionIndicatorSettings { Color = FindResource<Color>("LighterBlueColor") };

            // Chat tab
            var chatTab = new SfTabItem
            {
                Title = "Chat",
                TitleFontColor = FindResource<Color>("LighterTextGray"),
                SelectionColor = FindResource<Color>("LighterBlueColor")
            };

            ParentElement = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            ParentElement.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            ParentElement.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            ParentElement.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            ParentElement.Children.Add(new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#CCCCCC"),
                VerticalOptions = LayoutOptions.End
            });

            var messagesGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            Grid.SetRow(messagesGrid, 1);
            var activityRow = new RowDefinition();
            activityRow.SetBinding(RowDefinition.HeightProperty, "ActivityIndicatorSize");
            messagesGrid.RowDefinitions.Add(activityRow);
            messagesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var activityIndicator = new ActivityIndicator { Color = Color.Gray };
            Grid.SetRow(activityIndicator, 0);
            activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsRefreshing");
            messagesGrid.Children.Add(activityIndicator);

            ChatView = new CustomScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Never
            };
            Grid.SetRow(ChatView, 1);
            var messageList = new StackLayout();
            messageList.SetBinding(BindableLayout.ItemsSourceProperty, "Messages");
            BindableLayout.SetItemTemplateSelector(messageList, messageTemplateSelector);
            ChatView.Content = messageList;
            messagesGrid.Children.Add(ChatView);
            ParentElement.Children.Add(messagesGrid);

            TaggableUserList = new CollectionView
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 1,
                SelectionMode = SelectionMode.Single,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always
            };
            Grid.SetRow(TaggableUserList, 1);
            TaggableUserList.SetBinding(ItemsView.ItemsSourceProperty, "DisplayChatParticipants");
            var taggableUserTemplateLoader = new TaggableUserTemplateLoader();
            var taggableUserTemplate = new DataTemplate(taggableUserTemplateLoader.LoadDataTemplate);
            taggableUserTemplateLoader.page = this;
            TaggableUserList.ItemTemplate = taggableUserTemplate;
            ParentElement.Children.Add(TaggableUserList);

            MessageInputLayout = new StackLayout
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BackgroundColor = Color.White
            };
            Grid.SetRow(MessageInputLayout, 2);

            var inputGrid = new Grid
            {
                Padding = new Thickness(5),
                ColumnSpacing = 0,
                BackgroundColor = Color.FromHex("#EFEFEF")
            };
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            MessageBodyIOS = new CustomEditor
            {
                ParentElement = ParentElement,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                AutoSize = EditorAutoSizeOption.TextChanges,
                Placeholder = "Type a message, @name",
                PlaceholderColor = FindResource<Color>("PlaceholderColor"),
                TextColor = Color.Black,
                BackgroundColor = Color.White
            };
            MessageBodyIOS.SetBinding(CustomEditor.ChatViewProperty, "ChatViewDetails");
            MessageBodyIOS.SetValue(CustomEditor.KeepOpenProperty, true);
            MessageBodyIOS.TextChanged += OnTyping;

            MessageBodyAndroid = new Editor
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                AutoSize = EditorAutoSizeOption.TextChanges,
                Placeholder = "Type a message, @name",
                PlaceholderColor = FindResource<Color>("PlaceholderColor"),
                TextColor = Color.Black,
                BackgroundColor = Color.White
            };
            MessageBodyAndroid.TextChanged += OnTyping;

            var messageBody = new OnPlatform<View>();
            messageBody.Platforms.Add(new On { Platform = new List<string> { Device.iOS }, Value = MessageBodyIOS });
            messageBody.Platforms.Add(new On { Platform = new List<string> { Device.Android }, Value = MessageBodyAndroid });

            var messageBodyContainer = new ContentView { Content = messageBody };
            Grid.SetColumn(messageBodyContainer, 0);
            inputGrid.Children.Add(messageBodyContainer);

            SendButton = new Label
            {
                Padding = new Thickness(5),
                Text = FontAwesomeIcons.PaperPlaneIcon,
                FontFamily = FindResource<string>("AppFontAwesomeSolid"),
                FontSize = 25,
                TextColor = FindResource<Color>("AppIconColor"),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetColumn(SendButton, 1);
            SendButton.SetBinding(IsEnabledProperty, "IsSendButtonEnabled");
            var sendTap = new TapGestureRecognizer();
            sendTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SendTapped", source: pageSource));
            SendButton.GestureRecognizers.Add(sendTap);
            inputGrid.Children.Add(SendButton);

            MessageInputLayout.Children.Add(inputGrid);
            ParentElement.Children.Add(MessageInputLayout);

            chatTab.Content = ParentElement;
            tabView.Items.Add(chatTab);

            // Participants tab
            var participantsTab = new SfTabItem
            {
                Title = "Participants",
                TitleFontColor = FindResource<Color>("LighterTextGray"),
                SelectionColor = FindResource<Color>("LighterBlueColor")
            };

            var participantsLayout = new StackLayout
            {
                Margin = new Thickness(20, 0, 20, 0)
            };
            participantsLayout.Children.Add(new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#CCCCCC"),
                VerticalOptions = LayoutOptions.End
            });

            var participantList = new CollectionView
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            participantList.SetBinding(ItemsView.ItemsSourceProperty, "Participants");
            var participantTemplateLoader = new ParticipantTemplateLoader();
            var participantTemplate = new DataTemplate(participantTemplateLoader.LoadDataTemplate);
            participantTemplateLoader.page = this;
            participantList.ItemTemplate = participantTemplate;
            participantsLayout.Children.Add(participantList);

            participantsTab.Content = participantsLayout;
            tabView.Items.Add(participantsTab);

            Content = tabView;
        }

        /// <summary>
        /// Checks the page's resources before the application's. A missing key returns default(T)
        /// instead of throwing, but a stored value of the wrong type throws on the cast.
        /// </summary>
        private T FindResource<T>(string key)
        {
            object value;
            if (Resources.TryGetValue(key, out value) || Application.Current.Resources.TryGetValue(key, out value))
                return (T)value;
            return default(T);
        }
    }
}
