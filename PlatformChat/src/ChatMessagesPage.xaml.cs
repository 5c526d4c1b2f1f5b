/*
 * A chat conversation page that sends messages, turns picked @-mentions into tagged markup, shows
 * a filtered list of participants to tag while the user types, and manages scrolling of the
 * message list. The page shares one view model with its bindings, hands it the chat view and input
 * layout, and reads and writes its suggestion state. Each text change goes through OnTyping, which
 * calls FindWordDifference to record a cursor index that PlaceTaggingUser later uses when a
 * suggestion is tapped. Tapped users collect in _mentions, which CreateNewMessage reads on send.
 * Scroll events track whether the view sits at the end and ask for older messages at the top.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Message.Recipient;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Models.User;
using PlatformChat.Models.Utility;
using PlatformChat.Utility;
using PlatformChat.ViewModels;
using syp.biz.SockJS.NET.Common.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;

namespace PlatformChat {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatMessagesPage : ContentPage {

        /// <summary>
        /// Below this many matches the suggestion list grows by HeightMultiplier per row; at or
        /// above it the list uses the maximum height.
        /// </summary>
        const int MinimumParticipantsCount = 5;
        const int HeightMultiplier = 60;
        
        /// <summary>
        /// Bounds for the suggestion list's HeightRequest; the minimum of 0 hides the list.
        /// </summary>
        const int TaggableListMaxHeight = 200;
        const int TaggableListMinHeight = 0;
        /// <summary>
        /// Milliseconds ScrollToBottom waits before scrolling.
        /// </summary>
        const int ScrollToBottomDelay = 200;

        readonly ChatMessagesViewModel _chatMessagesViewModel;
        /// <summary>
        /// Starts true and is recomputed on every scroll event; EditorFocused uses it to choose
        /// between jumping to the end and restoring an offset.
        /// </summary>
        private bool _isAtBottom = true;
        readonly List<User> _mentions;
        /// <summary>
        /// Set by OnTap so that OnTyping skips the one TextChanged event raised when OnTap rewrites
        /// the editor text.
        /// </summary>
        bool _taggingTapped;
        /// <summary>
        /// Set by FindWordDifference from the shared prefix of the old and new text and read by
        /// PlaceTaggingUser to split the text.
        /// </summary>
        int _currentCursorPosition;
        private bool _isFocused;
        /// <summary>
        /// Last ScrollY seen by ChatScrolled, used by EditorFocused to restore the position.
        /// </summary>
        private double _previousScrollPos;
        /// <summary>
        /// Set in SetUpComponent to the iOS or Android editor, depending on the platform.
        /// </summary>
        private Editor _messageBody;
        public ICommand SuggestionTapped { get; }
        public ICommand SendTapped { get; }
        public ICommand OutsideClick { get; }

        public ICommand AddParticipants { get; }
        public ICommand ToggleNotifications { get; }




        /// <summary>
        /// Creates its own view model; both constructors build the commands and set BindingContext
        /// before SetUpComponent hooks events.
        /// </summary>
        public ChatMessagesPage()
        {
            InitializeComponent();
            _chatMessagesViewModel = new ChatMessagesViewModel();
            _mentions = new List<User>();
            SuggestionTapped = new Command<User>(OnTap);
            SendTapped = new Command(OnSend);
            OutsideClick = new Command(OnOutsideClick);
            AddParticipants = new Command(AddParticipantsClicked);
            ToggleNotifications = new Command(ToggleNotificationsClicked);
            BindingContext = _chatMessagesViewModel;
            SetUpComponent();


        }

        public ChatMessagesPage(ChatMessagesViewModel chatMessagesViewModel)
        {            
            InitializeComponent();
            _chatMessagesViewModel = chatMessagesViewModel;
            _mentions = new List<User>();
            SuggestionTapped = new Command<User>(OnTap);
            SendTapped = new Command(OnSend);
            OutsideClick = new Command(OnOutsideClick);
            AddParticipants = new Command(AddParticipantsClicked);
            ToggleNotifications = new Command(ToggleNotificationsClicked);
            BindingContext = chatMessagesViewModel;
            SetUpComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Replaced on each appearance; the callback scrolls only when messages exist and
            // marshals to the main thread because the view model may call it from elsewhere.
            _chatMessagesViewModel.RefreshScrollDown = () =>
              {
                  if (_chatMessagesViewModel.Messages.Count > 0)
                  {
                      Device.BeginInvokeOnMainThread(() =>
                      {
                          ScrollToBottom();
                      });
                  }             
            };
        }

        protected override bool OnBackButtonPressed()
        {
            _chatMessagesViewModel.OnBackButtonPressed();
            // Returning true consumes the back press, so leaving the page is left to the view
            // model.
            return true;            
        }

        void SetUpComponent()
        {
            // Runs once per constructor, so the focus and scroll handlers are attached once per
            // page instance.
            Shell.SetTabBarIsVisible(this, false);
            _chatMessagesViewModel.ChatComponent = ChatView;
            _chatMessagesViewModel.MessageInputLayout = MessageInputLayout;

            if (Device.RuntimePlatform == Device.iOS)
            {
                _messageBody = MessageBodyIOS;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                _messageBody = MessageBodyAndroid;
            }

            _messageBody.Focused += EditorFocused;
            _messageBody.Unfocused += EditorUnfocused;
            ChatView.Scrolled += ChatScrolled;
        }


        async void AddParticipantsClicked()
        {
            // The route is registered before navigating; the current participants' users go to the
            // insert page as escaped JSON in the query string, together with the chat id.
            Routing.RegisterRoute(nameof(ChatParticipantsInsertPage), typeof(ChatParticipantsInsertPage));
            var selectedChatParticipants = _chatMessagesViewModel.SelectedChat.Participants.Select(participant => participant.User).ToList();
            var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(selectedChatParticipants);
            // The current participants are passed to the insert page as escaped JSON in the query
            // string, together with the chat id.
            await Shell.Current.GoToAsync(nameof(ChatParticipantsInsertPage)
                                          + $"?ChatId={_chatMessagesViewModel.SelectedChat.ChatId}"
                                          + $"&ChatParticipants={Uri.EscapeDataString(queryJson)}");
        }


        void OnOutsideClick()
        {
            // Toggling rather than setting CloseKeyboard changes the property's value on every
            // call, whatever its current state.
            if (_messageBody is CustomEditor editor)
            {
                editor.CloseKeyboard = !editor.CloseKeyboard;
            }
            _messageBody.Unfocus();
        }

        void ToggleNotificationsClicked() => _chatMessagesViewModel.ToggleNotificationsForChat();
        
        async void OnSend()
        {
            // Blank or whitespace-only text sends nothing and leaves the button color unchanged.
            if (string.IsNullOrWhiteSpace(_messageBody.Text))
            {
                return;
            }

            // The button turns orange while sending and goes back to AppIconColor at the end.
            SendButton.TextColor = (Color)Application.Current.Resources["OrangeColor"];
            var currentMessage = _messageBody.Text;
            var newMessage = CreateNewMessage(currentMessage);
            // The editor is cleared before the network call; the text to send is already held in
            // currentMessage, and goes back into the editor when the service does not take it.
            _messageBody.Text = "";

            // With a selected chat the message is posted into it; otherwise a new chat is created
            // that carries the message.
            if (_chatMessagesViewModel.SelectedChat != null)
            {
                newMessage.ChatId = _chatMessagesViewModel.SelectedChat.ChatId;
                // A null result from the service counts as a failed send.
                if (await App.ChatMessageService.CreateMessage(newMessage) == null)
                {
                    _messageBody.Text = currentMessage;
                }
                else
                {
                    App.RalleroLoggingService.Log(RalleroEventType.SendMessage, "N/A", false);
                    // Subscribers receive the locally built message, not the service result.
                    MessagingCenter.Send<ChatMessagesPage, ChatMessage>(this, ViewModelMessageNames.CreateChatMessage, newMessage);
                }
            }
            else
            {
                var chat = await CreateNewChat(newMessage);
                if (chat == null)
                {
                    _messageBody.Text = currentMessage;
                }
                else
                {
                    App.RalleroLoggingService.Log(RalleroEventType.CreateNewChat, "N/A", false);
                    App.RalleroLoggingService.Log(RalleroEventType.SendMessage, "N/A", false);

                    _chatMessagesViewModel.LoadChatContext(chat);
                }
            }



            // Keeps the orange color visible for at least 75 ms after the send completes.
            await Task.Delay(75);
            SendButton.TextColor = (Color)Application.Current.Resources["AppIconColor"];
            _messageBody.Unfocus();
            ScrollToBottom();
        }

        ChatMessage CreateNewMessage(string textMessage)
        {
            var newMessage = new ChatMessage();

            var newMentions = new List<ChatMessageRecipient>();

            _mentions.ForEach(mention =>
            {
                // Contains and Replace here compare case-sensitively, so "@x" does not match the
                // name "X".
                if (textMessage.Contains("@" + mention.PersonName))
                {
                    textMessage = textMessage.Replace("@" + mention.PersonName, "<at userId='" + mention.UserId + "'>" + mention.PersonName + "</at>");



                    var newMention = new ChatMessageRecipient { Mention = true };
                    newMention.ChatParticipant = new ChatParticipant { UserId = mention.UserId };
                    newMention.ChatParticipantId = null;


                    newMentions.Add(newMention);
                }
            });

            newMessage.Body = textMessage;
            newMessage.Mentions = newMentions;

            return newMessage;
        }

        async Task<Chat> CreateNewChat(ChatMessage newMessage)
        {
            var chat = new Chat { Participants = new List<ChatParticipant>() };

           
            // The signed-in user is left out of the participant list sent to the service.
            foreach (var chatParticipant in _chatMessagesViewModel.Participants.Where(chatParticipant => chatParticipant.UserId != App.AuthService.UserInfo.UserId))
                chat.Participants.Add(new ChatParticipant { UserId = chatParticipant.UserId });
            
            chat.Messages = new List<ChatMessage> { newMessage };


            return await App.ChatService.CreateChat(chat, "MOBILE");
        }

        /// <summary>
        /// Decides whether to show mention suggestions from the words added by this edit, filters
        /// them, sizes the list, and enables sending when the text is non-empty.
        /// </summary>
        void OnTyping(object sender, TextChangedEventArgs e)
        {

            if (_taggingTapped)
            {
                _taggingTapped = false;
                return;
            }

            var words = FindWordDifference(e.OldTextValue, e.NewTextValue).ToList();



            // Suggestions open only when there are more than two taggable participants and a newly
            // added word contains '@'.
            _chatMessagesViewModel.IsSuggestionsTriggered = _chatMessagesViewModel.TaggableParticipants?.Count > 2
                                                    && words?.FirstOrDefault(word => word.Contains("@")) is not null;

            if (_chatMessagesViewModel.IsSuggestionsTriggered)
            {
                var query = words?.FirstOrDefault(word => word.Contains("@"));
                // Drops the first character of that word, so "@jo" gives "jo"; matching is then a
                // case-insensitive substring test on PersonName.
                query = query?.Substring(1, query.Length - 1);

                if (query != null)
                {
                    var taggableChatParticipants = _chatMessagesViewModel?.TaggableParticipants?.Where(taggingChatParticipant => taggingChatParticipant.PersonName.ToLower().Contains(query.ToLower()));
                    if (taggableChatParticipants is not null)
                    {
                        _chatMessagesViewModel.DisplayChatParticipants = new ObservableCollection<User>(taggableChatParticipants);
                    }
                }
            }
            else if (!_chatMessagesViewModel.IsSuggestionsTriggered)

            {
                // When suggestions are off and the shown list is a filtered subset, the view model
                // restores the full list.
                if (_chatMessagesViewModel?.TaggableParticipants?.Count > _chatMessagesViewModel?.DisplayChatParticipants?.Count)
                {
                    _chatMessagesViewModel.RefreshTaggingUsersList();
                }
            }

            double displayParticipantsHeight;


            // Example: 3 matches give a height of 180; 4 matches give min(240, 200) = 200; 7
            // matches give 200.
            if (_chatMessagesViewModel.DisplayChatParticipants?.Count == 0 || !_chatMessagesViewModel.IsSuggestionsTriggered)
            {
                displayParticipantsHeight = TaggableListMinHeight;
            }
            else
            {
                // Height is 60 per row below five matches, at most 200, otherwise fixed at 200; for
                // example 3 matches give 180 and 4 or 7 matches give 200.
                displayParticipantsHeight = _chatMessagesViewModel.DisplayChatParticipants?.Count < MinimumParticipantsCount
                    ? Math.Min(_chatMessagesViewModel.DisplayChatParticipants.Count * HeightMultiplier, TaggableListMaxHeight)
                    : (TaggableListMaxHeight);
            }

            TaggableUserList.HeightRequest = displayParticipantsHeight;
            _chatMessagesViewModel.IsSendButtonEnabled = e.NewTextValue.Length != 0;
        }

        /// <summary>
        /// Hides the list and clears its selection, then sets _taggingTapped before changing the
        /// text so OnTyping ignores that change.
        /// </summary>
        void OnTap(User chatParticipant)
        {
            _chatMessagesViewModel.IsSuggestionsTriggered = false;
            TaggableUserList.HeightRequest = TaggableListMinHeight;
            TaggableUserList.SelectedItem = null;
            _mentions.Add(chatParticipant);
            _taggingTapped = true;
            _messageBody.Text = PlaceTaggingUser(chatParticipant, _messageBody.Text);
        }

        void EditorFocused(object sender, FocusEventArgs e)
        {
            _isFocused = true;
    
            if (_isAtBottom)
            {
                ScrollToBottom();
            }
            else
            {
    
                // Adds the difference between ChatViewDetails.Item1 and the current ChatView
                // height to the last scroll position.
                ChatView.ScrollToAsync(0, _previousScrollPos + (_chatMessagesViewModel.ChatViewDetails.Item1 - ChatView.Height), true);
            }
        }

        void EditorUnfocused(object sender, FocusEventArgs e)
        {
            _isFocused = false;
    
        }

        void ChatScrolled(object sender, ScrolledEventArgs e)
        {
            var scrollView = sender as ScrollView;
            try
            {
                // Largest possible ScrollY: content height minus visible height.
                var chatScrollHeight = scrollView?.ContentSize.Height - scrollView?.Height;
                _previousScrollPos = e.ScrollY;

                // Reaching the top while the editor is focused toggles CloseKeyboard as well as
                // loading older messages.
                if (_messageBody is CustomEditor editor && e.ScrollY == 0 && _isFocused)
                {
                    editor.CloseKeyboard = !editor.CloseKeyboard;
                }

                if (e.ScrollY == 0)
                {
                    _chatMessagesViewModel.LoadMoreItems();
                }
                // Floors both values, so with content 1500 and height 600 a ScrollY of 900.4 still
                // counts as at the bottom.
                _isAtBottom = Math.Floor(chatScrollHeight.Value) - Math.Floor(e.ScrollY) == 0;
            }
            catch (Exception ex)
            {
                // Exceptions from scroll handling are written to the console and not rethrown.
                Console.WriteLine($"Exception connecting: {ex.Message}");
            }
        }        

        string PlaceTaggingUser(User chatParticipant, string inputText)
        {
            var textBeforeCursor = inputText.Substring(0, _currentCursorPosition + 1);
            var textAfterCursor = "";
            // Text after the cursor is kept only when the editor text contains a space after its
            // first character.
            if (_messageBody.Text.IndexOf(' ') > 0)
            {
                textAfterCursor = inputText.Substring(_currentCursorPosition + 1);
            }

            var atIndex = textBeforeCursor.LastIndexOf('@');

            if (atIndex > 0)
            {
                textBeforeCursor = textBeforeCursor.Remove(atIndex, textBeforeCursor.Length - atIndex);
                textBeforeCursor = textBeforeCursor.Insert(atIndex, $"@{chatParticipant.PersonName} ");
            }
            else
            {
                textBeforeCursor = textBeforeCursor.Replace(textBeforeCursor, $"@{chatParticipant?.PersonName} ");
            }

            return textBeforeCursor + textAfterCursor;
        }

        /// <summary>
        /// Example: "ab" to "abc" gives a cursor index of 2, the shared prefix length; "abc" to
        /// "ab" gives 2 - 1 = 1. Returns the distinct words, split on spaces and newlines, that are
        /// in the new text but not in the old.
        /// </summary>
        IEnumerable<string> FindWordDifference(string oldText, string newText)
        {
            if (newText.IsNullOrEmpty())
            {
                newText = "";
            }

            if (oldText.IsNullOrEmpty())
            {
                oldText = "";
            }

            if (oldText.Length < newText.Length)
            {
                _currentCursorPosition = oldText.Zip(newText, (c1, c2) => c1 == c2).TakeWhile(b => b).Count();
            }
            else
            {
                _currentCursorPosition = newText.Zip(oldText, (c1, c2) => c1 == c2).TakeWhile(b => b).Count() - 1;
            }

            var oldWords = oldText.Split(' ', '\n');
            var newWords = newText.Split(' ', '\n');

            return newWords.Except(oldWords);
        }

        async void ScrollToBottom()
        {
            // Waits before scrolling to the end of the first child.
            await Task.Delay(ScrollToBottomDelay);
            // Message count is checked after the delay; the view scrolls without animation to the
            // end of ChatView's first child.
            if (_chatMessagesViewModel.Messages.Count > 0)
            {
                
                await ChatView.ScrollToAsync(ChatView.Children[0], ScrollToPosition.End, false);
            }
        }

    }
}
