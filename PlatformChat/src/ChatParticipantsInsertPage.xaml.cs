/*
 * A page for adding users to a chat. The combo box selection is copied into the view model's
 * SelectedUsers. On add, the selected users plus the view model's InitialUsers are used to look up
 * a chat for that combined set. If one is found, it is marked read if it has notifications, then
 * opened. Otherwise the selected users become participants of the chat in ChatId and the page is
 * popped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlatformChat.Models;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Models.User;
using PlatformChat.ViewModels;
using Syncfusion.DataSource.Extensions;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatParticipantsInsertPage : ContentPage
    {
        private readonly ChatParticipantsInsertViewModel _chatParticipantsInsertViewModel;

        public ChatParticipantsInsertPage()
        {
            InitializeComponent();
            Shell.SetTabBarIsVisible(this, false);
            _chatParticipantsInsertViewModel = new ChatParticipantsInsertViewModel();
            // The same view model instance is both the binding context and the state the event
            // handlers read, so the XAML selections and the handlers share it.
            BindingContext = _chatParticipantsInsertViewModel;
        }

        void OnUserSelectionChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // A null event args makes the whole expression null, which takes the else branch and
            // clears the selection.
            if (!string.IsNullOrEmpty(e?.Value.ToString()))
            {
                var selectedItems = (IList<object>) e.Value;
                var users = selectedItems.Select(user => user as User);
                _chatParticipantsInsertViewModel.SelectedUsers = new List<User>(users);
            }
            else
            {
                _chatParticipantsInsertViewModel.SelectedUsers = new List<User>();
            }
        }

        async void OnAddParticipants(object sender, EventArgs e)
        {
            // Selected users come first, then initial users. Duplicates are not removed.
            var groupUsers = _chatParticipantsInsertViewModel.SelectedUsers
                .Concat(_chatParticipantsInsertViewModel.InitialUsers)
                .ToList();

            var chat = await LoadChat(groupUsers);
            if (chat != null)
            {
                if (chat.HasNotifications)
                {
                    // The read-marking call runs on a thread-pool thread, and navigation waits for
                    // it to finish.
                    await Task.Run(() => App.ChatNotificationService.MarkChatAsRead(chat));
                }

                await Navigation.PushAsync(new ChatMessagesPage(new ChatMessagesViewModel(chat)));
            }
            else
            {
                // No chat matched the combined set, so only the newly selected users are added to
                // the chat whose id is ChatId. long.Parse throws if ChatId is not numeric.
                IList<ChatParticipant> newParticipants = new List<ChatParticipant>();
                _chatParticipantsInsertViewModel.SelectedUsers.ForEach(user =>
                {
                    var participant = new ChatParticipant
                    {
                        ChatId = long.Parse(_chatParticipantsInsertViewModel.ChatId),
                        UserId = user.UserId
                    };
                    newParticipants.Add(participant);
                });
                // This is null when no option is selected or the option is not a GenericEnum.
                var includeHistory = (_chatParticipantsInsertViewModel.SelectedChatUserAddOption as GenericEnum)?.Meaning;

                await App.ChatParticipantService.CreateParticipantsForChat(
                    long.Parse(_chatParticipantsInsertViewModel.ChatId),
                    newParticipants,
                    includeHistory
                );
                await Application.Current.MainPage.Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Any exception from the lookup is written to the console and returned as null, so a
        /// failed lookup leads to creating participants.
        /// </summary>
        private async Task<Chat> LoadChat(IList<User> participants)
        {
            var participantIds = participants.Select(participant => participant.UserId).ToList();
            try
            {
                return await App.ChatService.GetChatForUsers(participantIds);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }
    }
}
