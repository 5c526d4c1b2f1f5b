/*
 * Shows the referral chats held by a view model that the constructor creates, and handles the
 * page's user actions. The chat list loads on appearance only while its collection is empty.
 * Tapping a chat clears its unread state locally, reports it to the notification service in the
 * background, and opens its message page. Swipe events let the view model close swipe views that
 * are already open, and the back button asks whether to log out instead of navigating back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PlatformChat.Models.Chat;
using PlatformChat.ViewModels;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReferralChatsPage
    {
        private readonly ReferralChatsViewModel _referralChatsViewModel;

        public ICommand ItemTappedCommand { get; }
        public ICommand NotificationsTappedCommand { get; }

        public ReferralChatsPage()
        {
            InitializeComponent();

            _referralChatsViewModel = new ReferralChatsViewModel();

            BindingContext = _referralChatsViewModel;

            ItemTappedCommand = new Command<Chat>(OnTap);

            NotificationsTappedCommand = new Command<Chat>(NotificationsTapped);

            ChatView.ItemsSource = _referralChatsViewModel.Chats;
            // The binding path resolves against the BindingContext set above, which is the same
            // view model, so it targets the same Chats collection.
            ChatView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Chats");
            _referralChatsViewModel.ChatsView = ChatView;
        }

        protected override void OnAppearing()
        {
            // The list keeps its chats when the user returns from a message page, so it reloads
            // only when the collection is empty.
            if (_referralChatsViewModel.Chats.Count == 0)
            {
                RetrieveChats();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            DisplayLogoutPrompt();
            // Returning true cancels the default back navigation.
            return true;
        }

        private void RetrieveChats()
        {
            _referralChatsViewModel.ReloadChats();
        }

        private async void OnTap(Chat chat)
        {
            _referralChatsViewModel.CloseAllSwipeViews();
            if (chat != null)
            {
                if (chat.HasNotifications)
                {
                    // This call is not awaited, so the local count reset below and the navigation
                    // go ahead without waiting for the service.
                    Task.Run(() => App.ChatNotificationService.MarkChatAsRead(chat));
                    chat.NotificationCount = 0;
                    chat.HasNotifications = chat.CalculateHasNotifications();
                }
                await Navigation.PushAsync(new ChatMessagesPage(new ChatMessagesViewModel(chat)));
                
            }
        }

        private void NotificationsTapped(Chat chat)
        {
            // The service is given the inverse of the chat's current flag, and the local flag is
            // left unchanged here.
            Task.Run(() => App.ChatNotificationService.ToggleChatNotification(chat.ChatId, !chat.Notifications)); 
        }

        private void SwipeViewStarted(object sender, SwipeStartedEventArgs e)
        {
            _referralChatsViewModel.CloseAllSwipeViews();
        }

        private void SwipeViewEnded(object sender, SwipeEndedEventArgs e)
        {
            _referralChatsViewModel.AddToSwipeList((SwipeView)sender);
        }

        private async void DisplayLogoutPrompt()
        {
            var action = await DisplayAlert("Log Out",
                "Would you like to log out of CareChat?", "Log Out", "Cancel");
            if (action)
            {
                App.AppEventService.SendAppLogOutEvent();
            }
        }
    }
}
