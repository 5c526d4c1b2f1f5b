/*
 * Drives one chat screen: a chat comes either as a Chat object or as URI-escaped JSON users from
 * Shell navigation, and its messages are kept both as models in ChatMessages and as
 * ChatViewMessage items in Messages. Pages of Limit messages are fetched from offset 0;
 * LoadMoreItems prepends older pages and a resume reload merges the newest page in place.
 * MessagingCenter handlers registered in the constructors apply pushed messages, edits,
 * participant changes and notification changes, and are removed only in OnBackButtonTapped. Scroll
 * logic indexes the ScrollView's first child by message position, so both lists and those children
 * must stay aligned.
 */
using Newtonsoft.Json.Linq;
using PlatformChat.Models;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Notification;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Models.EventBus;
using PlatformChat.Models.Referral;
using PlatformChat.Models.User;
using PlatformChat.Service;
using PlatformChat.Utility;
using PlatformChat.Utility.Extensions;
using Syncfusion.DataSource.Extensions;
using Syncfusion.XForms.TabView;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ChatParticipant = PlatformChat.Models.Chat.Participant.ChatParticipant;
using User = PlatformChat.Models.User.User;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// Shell navigation assigns the query parameter of the same name to ChatParticipants, whose
    /// setter starts the lookup of a conversation for those users.
    /// </summary>
    [QueryProperty("ChatParticipants", "ChatParticipants")]
    public class ChatMessagesViewModel : BaseViewModel
    {
        private PlatformChat.Models.Chat.Chat _selectedChat;
        /// <summary>
        /// Offset of the oldest page fetched so far; LoadMoreMessages adds Limit before each fetch
        /// and a resume reload resets it to 0.
        /// </summary>
        private long _start = 0;
        private bool _isRefreshing = false;
        /// <summary>
        /// Turns false once a fetch shows no older messages remain, and LoadMoreItems then returns
        /// at once. The test used throughout is _start + Limit &gt; message count: a first page of
        /// 12 gives 0 + 20 &gt; 12 and stops paging, while a page of 20 gives 20 &gt; 20, which is
        /// false, so paging stays on.
        /// </summary>
        private bool _isRefreshable = true;
        /// <summary>
        /// Page size for every message fetch, and the most items SyncMessages keeps after a resume
        /// reload.
        /// </summary>
        private const long Limit = 20;
        private bool _isSendButtonEnabled;
        private bool _enableTabViewSliding;
        private string _title;
        /// <summary>
        /// Height of the activity indicator; it is added to the view height in ChatViewDetails and
        /// subtracted again in ScrollDownIfNecessary.
        /// </summary>
        public int ActivityIndicatorSize { get; }= 25;
        private bool _titleSecondLineVisible;
        private string _participantTitle;
        private int _titleFirstLineRowSpan = 2;
        private string _chatParticipants = "";
        private bool _isAddParticipantsButtonVisible;
        private bool _notificationsOn = true;
        /// <summary>
        /// Size of the last older page fetched. After prepending, it is also the index of the
        /// message that was at the top before, which LoadMoreItems scrolls back to.
        /// </summary>
        private int _currentMessagesCount;
        /// <summary>
        /// Distance LoadMoreItems scrolls upward past the restored message after a page load.
        /// </summary>
        private const double ChatScrollPadding = 50;
        /// <summary>
        /// Margin subtracted from the visible height in ScrollDownIfNecessary.
        /// </summary>
        private const double ChatViewPadding = 15;
        private const string ChatListPageUrl = "//home/chats";
        /// <summary>
        /// Item1 is the ScrollView height plus ActivityIndicatorSize and Item2 is the summed height
        /// of the message elements; only CalculateCurrentViewVariables sets it.
        /// </summary>
        private (double, double) _chatViewDetails;
        /// <summary>
        /// Model messages in the same order as Messages; UpdateChatMessage and
        /// ScrollDownIfNecessary take an index from this list and use it on Messages and on the
        /// view children.
        /// </summary>
        public List<ChatMessage> ChatMessages { get; set; }
        /// <summary>
        /// Users offered for mentions; RefreshTaggingUsersList copies it into
        /// DisplayChatParticipants, which drops the signed-in user.
        /// </summary>
        public IList<User> TaggableParticipants { get; set; }
        private ObservableCollection<User> _participants;

        /// <summary>
        /// Used when the chat is not known yet; a later assignment to ChatParticipants decides
        /// which chat is shown.
        /// </summary>
        public ChatMessagesViewModel()
        {
            _messages = new ObservableCollection<object>();
            ChatMessages = new List<ChatMessage>();
            BackCommand = new Command(OnBackButtonTapped);
            SetupSubscriptions();
        }

        /// <summary>
        /// Shows an existing chat at once, but its messages arrive later, since LoadChat starts a
        /// fetch it does not await.
        /// </summary>
        public ChatMessagesViewModel(PlatformChat.Models.Chat.Chat chat)
        {
            _messages = new ObservableCollection<object>();
            ChatMessages = new List<ChatMessage>();
            BackCommand = new Command(OnBackButtonTapped);
            LoadChat(chat);
            SetupSubscriptions();
        }

        /// <summary>
        /// Sends a hardware back press through the same navigation and unsubscribe logic as
        /// BackCommand.
        /// </summary>
        public void OnBackButtonPressed()
        {
            OnBackButtonTapped(null);
        }

        public bool IsAddParticipantsButtonVisible
        {
            get => _isAddParticipantsButtonVisible;
            set
            {
                _isAddParticipantsButtonVisible = value;
                OnPropertyChanged(nameof(IsAddParticipantsButtonVisible));
            }
        }

        public string ChatParticipants
        {
            get => _chatParticipants;
            set
            {
                // The JSON arrives URI-escaped, and null becomes an empty string before
                // unescaping. There is no equality check, so every assignment, even of the same
                // value, deserializes again and restarts the chat lookup through
                // PerformDeserialization.
                _chatParticipants = Uri.UnescapeDataString(value ?? string.Empty);
                OnPropertyChanged(nameof(ChatParticipants));
                PerformDeserialization(_chatParticipants);
            }
        }

        public ICommand BackCommand { get; }
        private ScrollView _chatComponent;
        private StackLayout _messageInputLayout;
        private ObservableCollection<User> _displayChatParticipants;
        private ObservableCollection<object> _messages;
        private TabDisplayMode _headerDisplayMode = TabDisplayMode.NoHeader;

        public ScrollView ChatComponent
        {
            get => _chatComponent;
            set
            {
                _chatComponent = value;
                OnPropertyChanged(nameof(ChatComponent));
                // Each time the view hands over its ScrollView, the heights are measured again
                // after a short delay.
                CalculateCurrentViewVariablesAsync(value);
            }
        }

        public StackLayout MessageInputLayout
        {
            get => _messageInputLayout;
            set
            {
                _messageInputLayout = value;
                OnPropertyChanged(nameof(MessageInputLayout));
            }
        }

        public string ParticipantTitle
        {
            get => _participantTitle;
            set
            {
                _participantTitle = value;
                OnPropertyChanged(nameof(ParticipantTitle));
            }
        }

        public int TitleFirstLineRowSpan
        {
            get => _titleFirstLineRowSpan;
            set
            {
                _titleFirstLineRowSpan = value;
                OnPropertyChanged(nameof(TitleFirstLineRowSpan));
            }
        }
        public bool TitleSecondLineVisible
        {
            get => _titleSecondLineVisible;
            set
            {
                _titleSecondLineVisible = value;
                OnPropertyChanged(nameof(TitleSecondLineVisible));
            }
        }

        public bool NotificationsOn
        {
            get => _notificationsOn;
            set
            {
                _notificationsOn = value;
                OnPropertyChanged(nameof(NotificationsOn));
            }
        }
        public bool IsSendButtonEnabled
        {
            get => _isSendButtonEnabled;
            set
            {
                _isSendButtonEnabled = value;
                OnPropertyChanged(nameof(IsSendButtonEnabled));
            }
        }

        public ObservableCollection<User> DisplayChatParticipants
        {
            get => _displayChatParticipants;
            set
            {
                // The stored collection is a filtered copy of the assigned one without the
                // signed-in user, so later changes to the assigned collection do not reach it.
                _displayChatParticipants =
                    value.Where(chatParticipant => chatParticipant.UserId != App.AuthService.UserInfo.UserId)
                        .ToObservableCollection();
                OnPropertyChanged(nameof(DisplayChatParticipants));
            }
        }

        public ObservableCollection<User> Participants
        {
            get => _participants;
            set
            {
                _participants = value;
                OnPropertyChanged(nameof(Participants));
            }
        }

        public PlatformChat.Models.Chat.Chat SelectedChat
        {
            get => _selectedChat;
            set
            {
                _selectedChat = value;
                OnPropertyChanged(nameof(SelectedChat));
            }
        }

        private bool _isSuggestionsTriggered;
        public bool IsSuggestionsTriggered
        {
            get => _isSuggestionsTriggered;
            set
            {
                _isSuggestionsTriggered = value;
                OnPropertyChanged(nameof(IsSuggestionsTriggered));
            }
        }

        public ObservableCollection<object> Messages
        {
            get => _messages;
            set
            {
                _messages = value;
                OnPropertyChanged(nameof(Messages));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public TabDisplayMode HeaderDisplayMode
        {
            get => _headerDisplayMode;
            set
            {
                _headerDisplayMode = value;
                OnPropertyChanged(nameof(HeaderDisplayMode));
            }
        }

        public bool EnableTabViewSliding
        {
            get => _enableTabViewSliding;
            set
            {
                _enableTabViewSliding = value;
                OnPropertyChanged(nameof(EnableTabViewSliding));
            }
        }
        

        public (double,double) ChatViewDetails
        {
            get => _chatViewDetails;
            set
            {
                _chatViewDetails = value;
                OnPropertyChanged(nameof(ChatViewDetails));
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        /// <summary>
        /// Set by the view; InitializeMessages calls it, when it is set, after the first batch of
        /// messages is added.
        /// </summary>
        public Action RefreshScrollDown;

        /// <summary>
        /// All five handlers use this instance as subscriber, and ClearSubscriptions removes the
        /// same five, so any new subscription needs a matching Unsubscribe there.
        /// </summary>
        private void SetupSubscriptions()
        {
            Xamarin.Forms.MessagingCenter.Subscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage,
                (sender, message) =>
                {
                    ConsumeNewChatMessage(message);
                });
            Xamarin.Forms.MessagingCenter.Subscribe<ChatWebSocketService, Models.Chat.Chat>(this, EventBusMessageType.UpdateChat,
                (sender, updatedChat) =>
                {
                    UpdateChat(updatedChat);
                });
            Xamarin.Forms.MessagingCenter.Subscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.UpdateChatMessage,
                (_, updatedChatMessage) =>
                {
                    UpdateChatMessage(updatedChatMessage);
                });
            Xamarin.Forms.MessagingCenter.Subscribe<ChatWebSocketService, ChatParticipant>(this, EventBusMessageType.UpdateNotificationToggle,
                (_, participant) =>
                {
                    UpdateNotificationToggle(participant);
                });
            // On resume ReloadChat fetches the chat again and merges the newest page instead of
            // appending it.
            Xamarin.Forms.MessagingCenter.Subscribe<AppEventService>(this, AppEventType.AppResume, _ =>
            {
                ReloadChat();
            });
        }

        private async void ReloadChat()
        {
            // A new conversation with no saved chat has nothing to reload.
            if (_selectedChat?.ChatId == null) return;
            // Paging restarts from the newest page, so the next LoadMoreItems call fetches from
            // offset 20 again.
            _start = 0;
            var chat = await App.ChatService.GetChatById(_selectedChat.ChatId);
            // The refresh flag makes GetMessagesForChat merge into the existing lists through
            // SyncMessages rather than add the page a second time.
            LoadChat(chat, true);
            // Marking the chat read is not awaited, so the read event with a count of 0 goes out
            // at once rather than after the server call.
            Task.Run(() => App.ChatNotificationService.MarkChatAsRead(chat));
            var chatReadEvent = new ChatNotification
            {
                ChatId = _selectedChat.ChatId.Value,
                ChatNotificationCount = 0
            };
            App.AppEventService.SendChatReadEvent(chatReadEvent);
        }

        /// <summary>
        /// Sets the chat state and starts an unawaited message fetch; the header setup depends on
        /// the chat type. A conversation takes its participants from the chat itself, while an
        /// entity chat with an EntityUid fetches its users and shows a referral header. In any
        /// other case participants and title are left as they were.
        /// </summary>
        private void LoadChat(PlatformChat.Models.Chat.Chat chat, bool isAppRefreshing = false)
        {
            SelectedChat = chat;
            GetMessagesForChat(chat, isAppRefreshing);
            NotificationsOn = chat.Notifications;
            if (chat.ChatType == ChatType.Conversation)
            {
                var participantUsers = chat.Participants.Select(participant => participant.User).ToList();
                TaggableParticipants = chat.Participants.Select(participant => participant.User).ToList();
                Participants = new ObservableCollection<User>(participantUsers);
                Title = CreateParticipantsTitle(participantUsers);
                IsAddParticipantsButtonVisible = true;
                HeaderDisplayMode = TabDisplayMode.Text;
                EnableTabViewSliding = true;
            }
            else if (chat.ChatType == ChatType.Entity && chat.EntityUid != null)
            {
                // GetEntityUsers is async void and not awaited, so Participants and
                // TaggableParticipants fill in after this method returns; the tab header mode and
                // sliding are not set on this path.
                GetEntityUsers(chat.EntityUid, chat.EntityMeaning);
                CreateEntityParticipantsTitle(chat);
                IsAddParticipantsButtonVisible = false;
            }
        }

        private async void OnBackButtonTapped(object o)
        {
            // Only the two routes used while creating a conversation are handled specially: with a
            // chat loaded the user goes straight to the chat list instead of back into the
            // creation pages, otherwise one step back.
            if (Xamarin.Forms.Shell.Current.CurrentState.Location.ToString()
                    .Equals(@"//home/chats/ChatCreationPage/ChatMessagesPage") ||
                Xamarin.Forms.Shell.Current.CurrentState.Location.ToString()
                    .Equals(@"//home/chats/ChatParticipantsInsertPage"))
            {
                if (SelectedChat != null)
                {
                    await Xamarin.Forms.Shell.Current.GoToAsync(ChatListPageUrl);
                }
                else
                {
                    await Xamarin.Forms.Shell.Current.GoToAsync("..");
                }
            }
            else
            {
                await Xamarin.Forms.Shell.Current.GoToAsync("..");
            }

            // Runs only after navigation completes, so the subscriptions stay live until then.
            ClearSubscriptions();
        }

        /// <summary>
        /// Applies a chat that already carries messages. Each message goes through
        /// ConsumeNewChatMessage, so it is filtered by chat id, may add a missing author, is
        /// appended on the main thread and marks the chat read.
        /// </summary>
        public void LoadChatContext(PlatformChat.Models.Chat.Chat chat)
        {
            SelectedChat = chat;
            NotificationsOn = chat.Notifications;
            IsAddParticipantsButtonVisible = true;
            if (chat.Messages == null) return;
            foreach (var message in chat.Messages)
            {
                ConsumeNewChatMessage(message);
            }
        }

        /// <summary>
        /// Requests the opposite of the current NotificationsOn value without awaiting.
        /// NotificationsOn is not flipped here; it changes when an UpdateNotificationToggle event
        /// for this chat arrives or when a chat is loaded.
        /// </summary>
        public async void ToggleNotificationsForChat()
        {
            if (SelectedChat?.ChatId != null)
            {
                Task.Run(() => App.ChatNotificationService.ToggleChatNotification(_selectedChat.ChatId, !NotificationsOn));
            }
        }

        public void RefreshTaggingUsersList()
        {
            // Rebuilds the mention list from TaggableParticipants; the DisplayChatParticipants
            // setter removes the signed-in user.
            DisplayChatParticipants = new ObservableCollection<User>(TaggableParticipants);
        }

        private void ClearSubscriptions()
        {
            Xamarin.Forms.MessagingCenter.Unsubscribe<ChatWebSocketService, ChatMessage>(this, EventBusMessageType.ChatMessage);
            Xamarin.Forms.MessagingCenter.Unsubscribe<AppEventService>(this, AppEventType.AppResume);
            Xamarin.Forms.MessagingCenter.Unsubscribe<ChatWebSocketService, ChatParticipant>(this,
                EventBusMessageType.UpdateNotificationToggle);
            Xamarin.Forms.MessagingCenter.Unsubscribe<ChatWebSocketService, Models.Chat.Chat>(this,
                EventBusMessageType.UpdateChat);
            Xamarin.Forms.MessagingCenter.Unsubscribe<ChatWebSocketService, ChatMessage>(this,
                EventBusMessageType.UpdateChatMessage);
        }

        /// <summary>
        /// Starts with no SelectedChat and looks up a saved chat for these users in the background,
        /// while the header and mention list are set at once from the passed users.
        /// </summary>
        private void InitializeConversationChat(List<User> participants)
        {
            SelectedChat = null; // This is a new Chat
            LoadChatAsync(participants);
            TaggableParticipants = new List<User>(participants);
            HeaderDisplayMode = TabDisplayMode.Text;
            EnableTabViewSliding = true;
            Title = CreateParticipantsTitle(participants);
        }

        private void PerformDeserialization(string chatParticipants)
        {
            var deserializedParticipants =
                Newtonsoft.Json.JsonConvert.DeserializeObject<List<User>>(chatParticipants);
            InitializeConversationChat(deserializedParticipants);
        }

        private string CreateParticipantsTitle(List<User> participants)
        {
            // A null list also passes this test and is treated as empty, which gives an empty
            // title; the signed-in user is always left out. Example: with signed-in user A among
            // A, Bo and Cy, the title is "Bo, Cy".
            if (participants?.Count != 0)
            {
                return string.Join(", ", (participants ?? new List<User>()).Where(participant =>
                    participant.UserId != App.AuthService.UserInfo.UserId).Select(participant =>
                    participant.PersonName));
            }

            return "";
        }

        private void CreateEntityParticipantsTitle(Models.Chat.Chat chat)
        {
            if (chat.Entity != null)
            {
                // Entity is held as a JSON token and converted to a Referral here. The client name
                // becomes the first line and the referral number the second, and the first line
                // shrinks to one row to make room.
                Referral referral = ((JToken)chat.Entity).ToObject<Referral>();
                Title = referral?.Client?.PersonName;
                ParticipantTitle = "Referral No. " + referral?.ReferralNumber;
                TitleSecondLineVisible = true;
                TitleFirstLineRowSpan = 1;
            }
        }

        /// <summary>
        /// Always fetches offset 0, the newest page. The fresh path replaces ChatMessages and
        /// appends to Messages, while the refresh path resets paging and merges.
        /// </summary>
        private async void GetMessagesForChat(PlatformChat.Models.Chat.Chat chat, bool isAppBeingRefreshed = false)
        {
            var messages = await App.ChatMessageService.GetMessagesForChat(chat.ChatId, 0, Limit);
            // The page is reversed in place so that it runs in display order, oldest first, before
            // either path uses it.
            messages.Reverse();
            if (isAppBeingRefreshed)
            {
                _start = 0;
                _isRefreshable = true;
                // With _start at 0 this reduces to Limit > messages.Count: 20 returned keeps
                // paging on, and 19 or fewer turns it off.
                if (_start + Limit > messages.Count)
                {
                    _isRefreshable = false;
                }
                SyncMessages(chat, messages);
            }
            else
            {
                // Messages is appended to, not cleared, so this path expects Messages to start
                // empty.
                ChatMessages = new List<ChatMessage>(messages);
                if (_start + Limit > ChatMessages?.Count)
                {
                    _isRefreshable = false;
                }
                InitializeMessages(chat, messages);
            }
        }

        /// <summary>
        /// Entity chats take their participant list from the user service, but message authors are
        /// still looked up in chat.Participants.
        /// </summary>
        private async void GetEntityUsers(string entityUid, string entityMeaning)
        {
            var users = await App.ChatUserService.GetEntityUsers(entityUid, entityMeaning);
            TaggableParticipants = new List<User>(users);
            Participants = new ObservableCollection<User>(users);
        }

        /// <summary>
        /// Merges a fresh newest page into the displayed lists without rebuilding them. Existing
        /// messages are found by id and rebuilt only when UpdatedCount differs. Unknown messages
        /// are appended at the bottom in fetched order and added to ChatMessages. Afterwards the
        /// oldest entries are trimmed from the front, so Messages holds at most Limit items.
        /// </summary>
        private void SyncMessages(PlatformChat.Models.Chat.Chat chat, List<ChatMessage> messages)
        {
            var newMessages = new List<ChatViewMessage>();
            var messageIndexDictionary = new Dictionary<long?, KeyValuePair<ChatViewMessage, int>>();
            // Every item in Messages must be a ChatViewMessage with a distinct ChatMessageId,
            // since the cast and Dictionary.Add both throw otherwise.
            for (var i = 0; i < Messages.Count; i++)
            {
                ChatViewMessage viewMessage = (ChatViewMessage)Messages[i];
                messageIndexDictionary.Add(viewMessage.ChatMessageId, new KeyValuePair<ChatViewMessage, int>(viewMessage, i));
            }
            foreach (var message in messages)
            {
                var alreadyExists = false;
               if (messageIndexDictionary.TryGetValue(message.ChatMessageId, out var kvPair))
               {
                   // An unchanged UpdatedCount means no edit happened, so the existing view item
                   // is kept.
                   if (message.UpdatedCount != kvPair.Key.UpdatedCount)
                   {
                       var messageUser = chat.Participants.FirstOrDefault(chatParticipant =>
                           chatParticipant.UserId == message.CreatedId)?.User;
                       ChatViewMessage viewMessage = GetViewMessageForChatMessage(message, messageUser);
                       // Both index arguments are the message's current position in Messages.
                       Messages.MoveToLocation(kvPair.Value, kvPair.Value, viewMessage);
                   }

                   alreadyExists = true;
               }

               if (!alreadyExists)
               {
                   ChatMessages.Add(message);
                   var messageUser = chat.Participants.FirstOrDefault(chatParticipant =>
                       chatParticipant.UserId == message.CreatedId)?.User;
                   ChatViewMessage viewMessage = GetViewMessageForChatMessage(message, messageUser);
                   // The batch keeps the fetched order, oldest first, so the newest message ends
                   // at the bottom.
                   newMessages.Add(viewMessage);
               }
            }
            Messages.AddRange(newMessages);
            if (newMessages.Count > 0 || ChatMessages.Count > Limit) //If messages have been added or chatMessages is > Limit
            {
                //Remove messages that cause Messages.Count to exceed Limit
                if (Messages.Count > Limit)
                {
                    // Example: 20 shown plus 3 new gives 23, so the first 3, the oldest, are
                    // removed. ChatMessages is trimmed by its own excess over Limit.
                    Messages.RemoveItems(0, (int)(Messages.Count - Limit));
                    ChatMessages.RemoveRange(0, (int)(ChatMessages.Count - Limit));
                }
            }
            // Scrolls to the end of the message container without animation, then measures the
            // heights again in the background.
            ChatComponent.ScrollToAsync(ChatComponent.Children[0], ScrollToPosition.End, false);
            Task.Run(() => CalculateCurrentViewVariablesAsync(ChatComponent));
        }
        /// <summary>
        /// Appends a batch in the given order, so the batch must already be oldest first. Authors
        /// are matched by CreatedId against chat.Participants and may be null.
        /// </summary>
        private void InitializeMessages(PlatformChat.Models.Chat.Chat chat, List<ChatMessage> messages)
        {
            foreach (var message in messages)
            {
                var messageUser = chat.Participants.FirstOrDefault(chatParticipant => chatParticipant.UserId == message.CreatedId)?.User;
                ChatViewMessage viewMessage = GetViewMessageForChatMessage(message, messageUser);
                Messages.Add(viewMessage);
            }

            RefreshScrollDown?.Invoke();
            Task.Run(() => CalculateCurrentViewVariablesAsync(ChatComponent));
        }

        /// <summary>
        /// Each message is inserted at index 0, so the last item passed ends at the top; the list
        /// must therefore run newest first, as LoadMoreMessages passes it.
        /// </summary>
        private void PrependMessages(PlatformChat.Models.Chat.Chat chat, List<ChatMessage> messages)
        {
            foreach (var message in messages)
            {
                var messageUser =
                    chat.Participants.FirstOrDefault(chatParticipant => chatParticipant.UserId == message.CreatedId)?.User;
                ChatViewMessage viewMessage = GetViewMessageForChatMessage(message, messageUser); 
                Messages.Insert(0, viewMessage);
            }
            Task.Run(() => CalculateCurrentViewVariablesAsync(ChatComponent));
        }

        /// <summary>
        /// Finds the saved chat for the signed-in user plus the given users. The signed-in user's
        /// id is added here and put first, so the passed list does not need to contain it.
        /// </summary>
        private async void LoadChatAsync(List<User> participants)
        {
            List<long> participantIds = new List<long> { App.AuthService.UserInfo.UserId };
            participantIds.AddRange(participants.Select(participant => participant.UserId));

            try
            {
                var chat = await App.ChatService.GetChatForUsers(participantIds);
                // No saved chat: paging is turned off and only the passed users are shown.
                // SelectedChat stays null, so resume reloads do nothing until a chat exists.
                if (chat == null)
                {
                    _isRefreshable = false;
                    Participants = new ObservableCollection<User>(participants);
                    return;
                }
                SelectedChat = chat;
                NotificationsOn = chat.Notifications;
                // chat.Messages is used in the order given, without reversing, for both
                // ChatMessages and Messages.
                ChatMessages = new List<ChatMessage>(chat.Messages);
                IsAddParticipantsButtonVisible = true;
                var participantUsers = chat.Participants.Select(participant => participant.User).ToList();
                Participants = new ObservableCollection<User>(participantUsers);
                if (_start + Limit > ChatMessages?.Count)
                {
                    _isRefreshable = false;
                }
                InitializeMessages(chat, chat.Messages as List<ChatMessage>);
            }
            catch (Exception e)
            {
                // Any failure, including one from the service call, is only written to the
                // console, and the screen keeps whatever was set before it.
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Ignores updates for other chats. It replaces the participant list with a copy and
        /// refreshes mentions, participants and title, but leaves messages untouched.
        /// </summary>
        private void UpdateChat(Models.Chat.Chat updatedChat)
        {
            if (SelectedChat?.ChatId == updatedChat.ChatId)
            {
                SelectedChat.Participants = new List<ChatParticipant>(updatedChat.Participants);
                var participantUsers = updatedChat.Participants.Select(participant => participant.User).ToList();
                TaggableParticipants = updatedChat.Participants.Select(participant => participant.User).ToList();
                Participants = new ObservableCollection<User>(participantUsers);
                Title = CreateParticipantsTitle(participantUsers);
            }
        }

        /// <summary>
        /// Handles a pushed message: it skips other chats, adds an author who is not yet a
        /// participant, appends the message to both lists on the main thread and then marks the
        /// chat read.
        /// </summary>
        private async void ConsumeNewChatMessage(ChatMessage chatMessage)
        {
            if (SelectedChat?.ChatId != chatMessage.ChatId)
            {
                // Not our Chat.
                return;
            }
            // Awaited before the author is resolved, so a newly fetched participant is already in
            // SelectedChat.Participants.
            var missingChatParticipant = await LoadMissingParticipant(chatMessage);
            if (missingChatParticipant != null)
            {
                SelectedChat.Participants?.Add(missingChatParticipant);
                // Entity chats keep the participant list from the user service, so only
                // conversations rebuild it from SelectedChat.Participants.
                if (SelectedChat.ChatType == ChatType.Conversation)
                {
                    TaggableParticipants = SelectedChat.Participants.Select(participant => participant.User).ToList();
                    Participants = new ObservableCollection<User>(
                        SelectedChat.Participants.Select(participant => participant.User));
                }
            }
            User messageUser = SelectedChat.AuthorOfMessage(chatMessage);
            // Both lists change together on the main thread, which keeps their indexes aligned
            // before ScrollDownIfNecessary reads ChatMessages.Count.
            Device.BeginInvokeOnMainThread(() =>
            {
                ChatViewMessage viewMessage = GetViewMessageForChatMessage(chatMessage, messageUser);
                Messages.Add(viewMessage);
                ChatMessages.Add(chatMessage);
                ScrollDownIfNecessary();
            });
            
            if (SelectedChat.ChatId != null) {
                // Every message that reaches this point marks the chat read, and a zero-count read
                // event is sent without waiting for the server.
                Task.Run(() => App.ChatNotificationService.MarkChatAsRead(SelectedChat));
                var chatReadEvent = new ChatNotification
                {
                    ChatId = SelectedChat.ChatId.Value,
                    ChatNotificationCount = 0
                };
                App.AppEventService.SendChatReadEvent(chatReadEvent);
            }
        }

        private void UpdateNotificationToggle(ChatParticipant chatParticipant)
        {
            if (_selectedChat?.ChatId == chatParticipant.ChatId)
            {
                NotificationsOn = chatParticipant.Notifications;
            }
        }

        /// <summary>
        /// Returns a new participant only when the author is missing and the chat is saved;
        /// otherwise it returns null. A null Participants list counts as missing, so the user is
        /// fetched.
        /// </summary>
        private async Task<ChatParticipant> LoadMissingParticipant(ChatMessage chatMessage)
        {
            var userExists =
                SelectedChat.Participants?.FirstOrDefault(chatParticipant => chatParticipant.UserId == chatMessage.CreatedId) != null;
            if (!userExists)
            {
                if (SelectedChat.ChatId != null)
                {
                    var user = await App.ChatUserService.GetUser(chatMessage.CreatedId);
                    return new ChatParticipant
                        { User = user, ChatId = SelectedChat.ChatId, UserId = user.UserId };
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the next older page while paging is still on. The finally block restores the
        /// scroll position even after a failure and checks again whether more pages remain.
        /// Example: after the second fetch _start is 20; a page of 20 gives 40 &gt; 40, which is
        /// false, so paging stays on, while a page of 7 gives 40 &gt; 27 and paging stops.
        /// </summary>
        public async void LoadMoreItems()
        {
            if (!_isRefreshable) return;
            try
            {
                IsRefreshing = true;
                await LoadMoreMessages();
            }
            catch (Exception exception)
            {
                Console.WriteLine($"Exception connecting: {exception.Message}");
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The first _currentMessagesCount children are the new page, so this index is
                    // the message that was at the top before. It is scrolled to the start, and
                    // then the view moves up by ChatScrollPadding.
                    ChatComponent.ScrollToAsync(
                        ChatComponent.Children[0].LogicalChildren[_currentMessagesCount],
                        ScrollToPosition.Start, false);
                    ChatComponent.ScrollToAsync(0, ChatComponent.ScrollY - ChatScrollPadding, false);
                });
                IsRefreshing = false;
                if (_isRefreshable)
                {
                    if (_start + Limit > ChatMessages?.Count)
                    {
                        _isRefreshable = false;
                    }
                }
            }
        }

        private async Task LoadMoreMessages()
        {
            // Without a saved chat there is nothing to page through. _start moves forward before
            // the fetch, so a failing fetch still advances the offset.
            if (_selectedChat?.ChatId == null) return;
            _start += Limit;
            var messages = await App.ChatMessageService.GetMessagesForChat(SelectedChat.ChatId, _start, Limit);
            _currentMessagesCount = messages.Count;
            // Only the copy is reversed, which leaves messages newest first for PrependMessages.
            ChatMessages.InsertRange(0, messages.AsEnumerable().Reverse());
            // The page goes both to the top of ChatMessages, oldest first, and, one at a time, to
            // the top of Messages, so the oldest message of the page ends up at index 0 of both.
            PrependMessages(SelectedChat, messages);
        }
        /// <summary>
        /// Builds the display item. A missing CreatedDateTime falls back to the current time, and
        /// UpdatedCount is copied so SyncMessages can detect edits.
        /// </summary>
        private ChatViewMessage GetViewMessageForChatMessage(ChatMessage chatMessage, User messageUser)
        {
            return new ChatViewMessage()
            {
                ChatMessageId = chatMessage.ChatMessageId,
                Author = messageUser,
                CreatedDateTime = DateFormatter.ToTimeOrDateStringRelative(chatMessage.CreatedDateTime ?? DateTime.Now),
                Text = CreateTextMessage(messageUser, chatMessage),
                Edited = chatMessage.Edited,
                UpdatedCount = chatMessage.UpdatedCount
            };
        }

        /// <summary>
        /// Turns a message body into spans, one per space-separated word, each followed by a space.
        /// Mention tags that carry a user id are first reduced to a bare &lt;at&gt;. A word that
        /// contains an opening or a closing tag is shown bold at size 14 with that tag removed.
        /// Example: "Hi &lt;at userid="7"&gt;Ann Lee&lt;/at&gt;" becomes plain "Hi ", bold "Ann "
        /// and bold "Lee ".
        /// </summary>
        private FormattedString CreateTextMessage(User messageUser, ChatMessage message)
        {
            var formattedString = new FormattedString();
            if (string.IsNullOrWhiteSpace(message.Body))
            {
                // Empty or whitespace-only bodies give a FormattedString with no spans.
                return formattedString;
            }
            var convertedMessage = Regex.Replace(message.Body, @"<at userid=""(.*?)"">", "<at>");
            convertedMessage = Regex.Replace(convertedMessage, @"<at userId='(.*?)'>", "<at>");
            // Each line break, including \r\n as one unit, becomes " \n", so splitting on spaces
            // keeps the break at the start of the following word: "a\nb" yields "a" and "\nb".
            foreach (string word in Regex.Replace(convertedMessage, @"(\r\n|\r|\n)", " \n").Split(' '))
            {
                if (word.Contains("<at>"))
                {
                    string strippedWord = word.Replace("<at>", "");
                    formattedString.Spans.Add(new Span{Text = $"{strippedWord} ", FontAttributes = FontAttributes.Bold, FontSize = 14});
                }
                else if (word.Contains("</at>"))
                {
                    string strippedWord = word.Replace("</at>", "");
                    formattedString.Spans.Add(new Span { Text = $"{strippedWord} ", FontAttributes = FontAttributes.Bold, FontSize = 14 });
                }
                else
                {
                    formattedString.Spans.Add(new Span { Text = $"{word} " });
                }
            }
            return formattedString;
        }
        
        /// <summary>
        /// Uses the index found in ChatMessages on Messages as well, which holds only while both
        /// lists keep the same messages in the same order. An edit to a message that is not loaded
        /// is ignored.
        /// </summary>
        private void UpdateChatMessage(ChatMessage updatedChatMessage)
        {
            var messageIndex = ChatMessages.FindIndex(message => message.ChatMessageId == updatedChatMessage.ChatMessageId);
            if (messageIndex != -1)
            {
                ChatMessages[messageIndex] = updatedChatMessage;
                var chatParticipant = SelectedChat.Participants.FirstOrDefault(participant => participant.UserId == updatedChatMessage.CreatedId);
                var messageUser = chatParticipant?.User;
                var updatedViewMessage = GetViewMessageForChatMessage(updatedChatMessage, messageUser);
                Device.BeginInvokeOnMainThread(() => { Messages[messageIndex] = updatedViewMessage; });
            }
        }

        /// <summary>
        /// Scrolls to the newest message only when the content is taller than the space above the
        /// input bar. Item1 is the view height plus 25, so the test reduces to viewHeight -
        /// inputHeight - 15 &lt; chatHeight. For a 600-high view and a 60-high input the limit is
        /// 525, so 400 of content stays put and 700 scrolls.
        /// </summary>
        private void ScrollDownIfNecessary()
        {
            CalculateCurrentViewVariables(ChatComponent);
            if (ChatViewDetails.Item1 - ActivityIndicatorSize - MessageInputLayout.Height - ChatViewPadding < ChatViewDetails.Item2)
            {
                // ChatMessages.Count - 1 is the index of the message just added, used here as a
                // child index of the message container.
                ChatComponent.ScrollToAsync(
                    ChatComponent.Children[0].LogicalChildren[ChatMessages.Count - 1],
                    ScrollToPosition.Start, false);
            }
        }

        /// <summary>
        /// Waits 200 ms so the layout has time to size newly added elements before their heights
        /// are read.
        /// </summary>
        private async void CalculateCurrentViewVariablesAsync(ScrollView chatComponent)
        {
            await Task.Delay(200);
            CalculateCurrentViewVariables(chatComponent); 
        }

        /// <summary>
        /// Sums the heights of the first child's elements as the content height; if that child is
        /// not a StackLayout, the content height is 0.
        /// </summary>
        private void CalculateCurrentViewVariables(ScrollView chatComponent)
        {
            var layout = chatComponent.Children[0] as StackLayout;
            var viewHeight = chatComponent.Height;
            double chatHeight = 0;
            if (layout?.Children != null)
            {
                foreach (View child in layout.Children)
                {
                    chatHeight += child.Height;
                }
            }

            ChatViewDetails = ( viewHeight + ActivityIndicatorSize, chatHeight );
        }
    }
}
