using PlatformChat.Models;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Notification;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Models.EventBus;
using PlatformChat.Service;
using PlatformChat.Utility;
using PlatformChat.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// The conversation list of ChatsPage: paged from the chat service and kept current by the
    /// socket and app events.
    /// </summary>
    public class ChatViewModel : BaseViewModel
    {
        protected const long Limit = 20;
        private readonly List<SwipeView> _swipeViews = new List<SwipeView>();
        private bool _moreChatsAvailable = true;
        private bool _isLoading;

        public ObservableCollection<Chat> Chats { get; } = new ObservableCollection<Chat>();

        public ICommand LoadMoreChatsCommand { get; }

        public CollectionView ChatsView { get; set; }

        public bool MoreChatsAvailable
        {
            get => _moreChatsAvailable;
            set
            {
                _moreChatsAvailable = value;
                OnPropertyChanged(nameof(MoreChatsAvailable));
            }
        }

        public ChatViewModel()
        {
            LoadMoreChatsCommand = new Command(async () => await LoadMoreChats());
            SetupSubscriptions();
        }

        /// <summary>
        /// Replaces the list with the first page.
        /// </summary>
        public async Task ReloadChats()
        {
            _isLoading = true;
            MoreChatsAvailable = true;
            try
            {
                var chats = await GetChats(0);
                Chats.Clear();
                Chats.AddRange(chats);
                MoreChatsAvailable = chats.Count >= Limit;
                if (Chats.Count > 0) ChatsView?.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
            }
            finally
            {
                _isLoading = false;
            }
        }

        public void CloseAllSwipeViews()
        {
            _swipeViews.ForEach(swipeView => swipeView.Close());
            _swipeViews.Clear();
        }

        public void AddToSwipeList(SwipeView swipeView)
        {
            _swipeViews.Add(swipeView);
        }

        private void ClearSubscriptions()
        {
            MessagingCenter.Unsubscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.Chat);
            MessagingCenter.Unsubscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.UpdateChat);
            MessagingCenter.Unsubscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage);
            MessagingCenter.Unsubscribe<ChatWebSocketService, ChatNotification>(this, EventBusMessageType.UpdateNotificationCount);
            MessagingCenter.Unsubscribe<ChatWebSocketService, ChatParticipant>(this, EventBusMessageType.UpdateNotificationToggle);
            MessagingCenter.Unsubscribe<AppEventService, ChatNotification>(this, AppEventType.AppChatRead);
            MessagingCenter.Unsubscribe<AppEventService>(this, AppEventType.AppResume);
            MessagingCenter.Unsubscribe<AppEventService>(this, AppEventType.AppLogOut);
            MessagingCenter.Unsubscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant);
        }

        protected virtual Task<IList<Chat>> GetChats(long start)
        {
            return App.ChatService.GetConversationChatsForUser(App.AuthService.UserInfo.UserId, start, Limit);
        }

        /// <summary>
        /// Whether a chat that arrives live belongs in this list.
        /// </summary>
        protected virtual bool IsListed(Chat chat)
        {
            return chat.ChatType == ChatType.Conversation;
        }

        private async Task LoadMoreChats()
        {
            if (_isLoading || !MoreChatsAvailable) return;
            _isLoading = true;
            try
            {
                // The offset is the loaded count, which also covers chats that arrived live on top.
                var chats = await GetChats(Chats.Count);
                Chats.AddRange(chats.Where(chat => FindChat(chat.ChatId) == null).ToList());
                MoreChatsAvailable = chats.Count >= Limit;
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void SetupSubscriptions()
        {
            MessagingCenter.Subscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.Chat,
                (_, chat) => OnMainThread(() => AddChat(chat)));
            MessagingCenter.Subscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.UpdateChat,
                (_, chat) => OnMainThread(() => UpdateChat(chat)));
            MessagingCenter.Subscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage,
                (_, message) => OnMainThread(() => ConsumeNewChatMessage(message)));
            MessagingCenter.Subscribe<ChatWebSocketService, ChatNotification>(this, EventBusMessageType.UpdateNotificationCount,
                (_, notification) => OnMainThread(() => UpdateNotificationCount(notification)));
            MessagingCenter.Subscribe<ChatWebSocketService, ChatParticipant>(this, EventBusMessageType.UpdateNotificationToggle,
                (_, participant) => OnMainThread(() => UpdateNotificationToggle(participant)));
            MessagingCenter.Subscribe<AppEventService, ChatNotification>(this, AppEventType.AppChatRead,
                (_, notification) => OnMainThread(() => UpdateNotificationCount(notification)));
            MessagingCenter.Subscribe<AppEventService>(this, AppEventType.AppResume, _ => OnMainThread(() => ReloadChats()));
            MessagingCenter.Subscribe<AppEventService>(this, AppEventType.AppLogOut, _ => ClearSubscriptions());
            MessagingCenter.Subscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant, _ => ReloadChats());
        }

        private static void OnMainThread(Action action)
        {
            // Socket events arrive off the main thread; the bound list is changed on it.
            Device.BeginInvokeOnMainThread(action);
        }

        private Chat FindChat(long? chatId)
        {
            return Chats.FirstOrDefault(chat => chat.ChatId == chatId);
        }

        private void AddChat(Chat chat)
        {
            if (chat == null || !IsListed(chat) || FindChat(chat.ChatId) != null) return;
            chat.HasNotifications = chat.CalculateHasNotifications();
            Chats.Insert(0, chat);
        }

        private void UpdateChat(Chat updatedChat)
        {
            var chat = FindChat(updatedChat.ChatId);
            if (chat == null)
            {
                // Users just added to a chat learn of it through this update.
                AddChat(updatedChat);
                return;
            }
            chat.Participants = updatedChat.Participants;
        }

        private async void ConsumeNewChatMessage(ChatMessage message)
        {
            var chat = FindChat(message.ChatId);
            if (chat == null)
            {
                // A chat that is not loaded yet is fetched with its unread count and put on top. Fetches for messages
                // close together overlap: the first one back is listed, the one for the newest message sets its row.
                var newChat = await App.ChatService.GetChatById(message.ChatId, 0);
                if (newChat == null) return;
                chat = FindChat(message.ChatId);
                if (chat == null)
                {
                    newChat.LatestMessage = message;
                    AddChat(newChat);
                }
                else if (chat.LatestMessage?.ChatMessageId < message.ChatMessageId)
                {
                    chat.LatestMessage = message;
                    chat.NotificationCount = newChat.NotificationCount;
                    chat.HasNotifications = chat.CalculateHasNotifications();
                }
                return;
            }
            chat.LatestMessage = message;
            if (message.CreatedId != App.AuthService.UserInfo.UserId)
            {
                chat.NotificationCount++;
                chat.HasNotifications = chat.CalculateHasNotifications();
            }
            Chats.MoveToFront(Chats.IndexOf(chat));
        }

        private void UpdateNotificationCount(ChatNotification notification)
        {
            var chat = FindChat(notification.ChatId);
            if (chat == null) return;
            chat.NotificationCount = notification.ChatNotificationCount;
            chat.HasNotifications = chat.CalculateHasNotifications();
        }

        private void UpdateNotificationToggle(ChatParticipant participant)
        {
            var chat = FindChat(participant.ChatId);
            if (chat != null && participant.UserId == App.AuthService.UserInfo.UserId)
            {
                chat.Notifications = participant.Notifications;
            }
        }
    }
}
