using System;
using System.Collections.Generic;
using System.Linq;
using PlatformChat.Models;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Notification;
using PlatformChat.Models.EventBus;
using PlatformChat.Service;
using PlatformChat.Utility;
using Xamarin.Forms;
using User = PlatformChat.Models.User.User;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// View model of AppShell: the flyout header and the unread badges of the two tabs, kept
    /// current from the chat socket and the app events.
    /// </summary>
    public class MainTabViewModel : BaseViewModel
    {
        private ChatWebSocketService _chatWebSocketService;
        private HashSet<long> _unreadConversationChatIds = new HashSet<long>();
        private HashSet<long> _unreadReferralChatIds = new HashSet<long>();
        private User _currentUser;
        private string _currentTenantName;
        private bool _isBiometricLoginEnabled;
        private string _conversationNotificationCount;
        private string _referralNotificationCount;
        private int _loads;

        public MainTabViewModel(bool initialize)
        {
            if (!initialize) return;
            _chatWebSocketService = new ChatWebSocketService();
            _chatWebSocketService.InitializeConnection();
            SetupSubscriptions();
            Initialize();
        }

        public User CurrentUser
        {
            get => _currentUser;
            set
            {
                _currentUser = value;
                OnPropertyChanged(nameof(CurrentUser));
            }
        }

        public string CurrentTenantName
        {
            get => _currentTenantName;
            set
            {
                _currentTenantName = value;
                OnPropertyChanged(nameof(CurrentTenantName));
            }
        }

        public bool IsBiometricLoginEnabled
        {
            get => _isBiometricLoginEnabled;
            set
            {
                _isBiometricLoginEnabled = value;
                OnPropertyChanged(nameof(IsBiometricLoginEnabled));
            }
        }

        /// <summary>
        /// Badge text: the number of unread conversation chats, empty when there are none.
        /// </summary>
        public string ConversationNotificationCount
        {
            get => _conversationNotificationCount;
            set
            {
                _conversationNotificationCount = value;
                OnPropertyChanged(nameof(ConversationNotificationCount));
            }
        }

        /// <summary>
        /// Badge text: the number of unread referral (entity) chats, empty when there are none.
        /// </summary>
        public string ReferralNotificationCount
        {
            get => _referralNotificationCount;
            set
            {
                _referralNotificationCount = value;
                OnPropertyChanged(nameof(ReferralNotificationCount));
            }
        }

        public void CleanUpResources()
        {
            MessagingCenter.Unsubscribe<ChatWebSocketService, int>(this, ViewModelMessageNames.WebSocketConnectionError);
            MessagingCenter.Unsubscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.Chat);
            MessagingCenter.Unsubscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage);
            MessagingCenter.Unsubscribe<ChatWebSocketService, ChatNotification>(this, EventBusMessageType.UpdateNotificationCount);
            MessagingCenter.Unsubscribe<AppEventService, ChatNotification>(this, AppEventType.AppChatRead);
            MessagingCenter.Unsubscribe<AppEventService>(this, AppEventType.AppResume);
            MessagingCenter.Unsubscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant);
            // Cleaned once only: the socket service cannot cancel a disposed token source twice.
            _chatWebSocketService?.CleanUpResources();
            _chatWebSocketService = null;
        }

        private void SetupSubscriptions()
        {
            MessagingCenter.Subscribe<ChatWebSocketService, int>(this, ViewModelMessageNames.WebSocketConnectionError,
                (_, delayInSeconds) => _chatWebSocketService?.ReinitializeConnection(delayInSeconds));
            MessagingCenter.Subscribe<ChatWebSocketService, Chat>(this, EventBusMessageType.Chat,
                (_, chat) => LoadNotificationCounts());
            MessagingCenter.Subscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage,
                (_, message) => ConsumeNewChatMessage(message));
            MessagingCenter.Subscribe<ChatWebSocketService, ChatNotification>(this, EventBusMessageType.UpdateNotificationCount,
                (_, notification) => UpdateNotificationCount(notification));
            MessagingCenter.Subscribe<AppEventService, ChatNotification>(this, AppEventType.AppChatRead,
                (_, notification) => UpdateNotificationCount(notification));
            MessagingCenter.Subscribe<AppEventService>(this, AppEventType.AppResume, _ => LoadNotificationCounts());
            MessagingCenter.Subscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant, _ =>
            {
                // The socket path and token name the tenant, so the connection is opened anew.
                _chatWebSocketService?.ReinitializeConnection();
                App.RalleroLoggingService.ResetTenantAndApplicationName();
                Initialize();
            });
        }

        /// <summary>
        /// Runs without being awaited; failures are only written to the console.
        /// </summary>
        private async void Initialize()
        {
            LoadNotificationCounts();
            try
            {
                var useBiometrics = await LoginPageViewModel.RetrieveUseBiometricsFlag();
                IsBiometricLoginEnabled = bool.TryParse(useBiometrics, out var enabled) && enabled;
                var userInfo = App.AuthService.UserInfo;
                CurrentUser = await App.ChatUserService.GetLoginUser(userInfo.UserId);
                CurrentTenantName = CurrentUser?.Access?
                    .Where(access => access.Tenant.TenantId == userInfo.TenantId)
                    .Select(access => access.Tenant.Name)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private async void LoadNotificationCounts()
        {
            // Only the latest load is shown, so an answer read before a chat was read cannot count it again.
            var load = System.Threading.Interlocked.Increment(ref _loads);
            try
            {
                var conversations = await App.ChatNotificationService.GetChatNotifications(ChatType.Conversation);
                var referrals = await App.ChatNotificationService.GetChatNotifications(ChatType.Entity);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (load != _loads) return;
                    _unreadConversationChatIds = UnreadChatIds(conversations);
                    _unreadReferralChatIds = UnreadChatIds(referrals);
                    ShowCounts();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void ConsumeNewChatMessage(ChatMessage message)
        {
            // Own messages leave the counts alone; a chat already unread stays counted once.
            if (message.CreatedId == App.AuthService.UserInfo?.UserId || message.ChatId == null) return;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!_unreadConversationChatIds.Contains(message.ChatId.Value) && !_unreadReferralChatIds.Contains(message.ChatId.Value))
                    LoadNotificationCounts();
            });
        }

        private void UpdateNotificationCount(ChatNotification notification)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (notification.ChatNotificationCount > 0)
                {
                    // The chat's type is unknown here, so the service tells which tab it counts on.
                    if (!_unreadConversationChatIds.Contains(notification.ChatId) && !_unreadReferralChatIds.Contains(notification.ChatId))
                        LoadNotificationCounts();
                    return;
                }
                _unreadConversationChatIds.Remove(notification.ChatId);
                _unreadReferralChatIds.Remove(notification.ChatId);
                ShowCounts();
                LoadNotificationCounts();
            });
        }

        private void ShowCounts()
        {
            ConversationNotificationCount = BadgeText(_unreadConversationChatIds.Count);
            ReferralNotificationCount = BadgeText(_unreadReferralChatIds.Count);
        }

        private static HashSet<long> UnreadChatIds(IEnumerable<ChatNotification> notifications)
        {
            return new HashSet<long>(notifications.Where(notification => notification.ChatNotificationCount > 0)
                .Select(notification => notification.ChatId));
        }

        private static string BadgeText(int count) => count > 0 ? count.ToString() : string.Empty;
    }
}
