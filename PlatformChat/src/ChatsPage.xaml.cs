/*
 * Code-behind for a chat list page: the constructor creates a ChatViewModel, makes it the binding
 * context, binds the list to its Chats and gives the view model the list control. Tapping a chat
 * clears its notification count locally, marks it read on a background task, then pushes a
 * messages page. Swipe events go through the view model so that starting a swipe closes the open
 * ones.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PlatformChat.ViewModels;
using PlatformChat.Models.Chat;
using Xamarin.Forms;

namespace PlatformChat
{
	
	public partial class ChatsPage
    {

        private readonly ChatViewModel _chatViewModel;

        public ICommand ItemTappedCommand { get; }
        public ICommand NotificationsTappedCommand { get; }

        public ChatsPage()
        {
            InitializeComponent();

            _chatViewModel = new ChatViewModel();

            BindingContext = _chatViewModel;

            ItemTappedCommand = new Command<Chat>(OnTap);
            NotificationsTappedCommand = new Command<Chat>(NotificationsTapped);

            // The source is set directly and also bound by path "Chats" on the view model set as
            // BindingContext above.
            ChatView.ItemsSource = _chatViewModel.Chats;
            ChatView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Chats");

            _chatViewModel.ChatsView = ChatView;
        }

        // retrieve chats on page appear if we don't have any
        protected override void OnAppearing()
        {
            // Loading only when the list is empty keeps the existing chats when the page reappears
            // after navigation.
            if (_chatViewModel.Chats.Count == 0)
            {
                RetrieveChats();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            DisplayLogoutPrompt();
            // Returning true consumes the back press, so the page stays and the logout prompt
            // decides what happens.
            return true;
        }

        private void RetrieveChats()
        {
            _chatViewModel.ReloadChats();
        }

        // opens a messaging page for a specific chat
        private async void OnTap(Chat chat) // intentionally async void
        {
            _chatViewModel.CloseAllSwipeViews();

            if (chat == null) return;
            // The read call is not awaited, so the local count and flag are reset at once for the
            // list.
            if (chat.HasNotifications)
            {
                Task.Run(() => App.ChatNotificationService.MarkChatAsRead(chat));
                chat.NotificationCount = 0;
                chat.HasNotifications = chat.CalculateHasNotifications();
            }

            await Navigation.PushAsync(new ChatMessagesPage(new ChatMessagesViewModel(chat)));
        }

        private void NotificationsTapped(Chat chat)
        {
            // This sends the inverse of the current Notifications flag and leaves the local chat
            // unchanged.
            Task.Run(() => App.ChatNotificationService.ToggleChatNotification(chat.ChatId, !chat.Notifications));
        }

        private async void AddChatClicked(object sender, EventArgs e)
        {
            _chatViewModel.CloseAllSwipeViews();
            // The route is registered on every click, just before navigating to it.
            Xamarin.Forms.Routing.RegisterRoute("ChatCreationPage", typeof(ChatCreationPage));
            await Shell.Current.GoToAsync("ChatCreationPage");
        }

        private void SwipeViewStarted(object sender, SwipeStartedEventArgs e)
        {
            _chatViewModel.CloseAllSwipeViews();
        }

        private void SwipeViewEnded(object sender, SwipeEndedEventArgs e)
        {
            // The cast assumes this handler is attached only to SwipeView controls.
            _chatViewModel.AddToSwipeList((SwipeView)sender);
        }

        private async void DisplayLogoutPrompt() // intentionally async void
        {
            var answer = await DisplayAlert("Log Out", "Would you like to log out of CareChat?", "Log Out", "Cancel");

            if (answer)
            {
                App.AppEventService.SendAppLogOutEvent();
            }
        }


    }
}
