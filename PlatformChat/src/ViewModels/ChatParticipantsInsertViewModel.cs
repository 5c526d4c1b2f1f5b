/*
 * Backs the screen that adds users to an existing chat. Shell navigation sets ChatId and
 * ChatParticipants; the latter is unescaped and parsed into InitialUsers, and listed users who are
 * members get pruned. Each search, the constructor's empty-text one and one per UserSearchText
 * change, appends users that IsOffered accepts and that are not yet listed; a new search never
 * removes earlier results. Replacing SelectedUsers also sets whether the chat button is enabled.
 */
using Newtonsoft.Json;
using PlatformChat.Models;
using PlatformChat.Models.User;
using PlatformChat.Utility;
using PlatformChat.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// Picks users to add to an open chat, and whether they see its history. Shell passes the chat
    /// id and the current members as JSON.
    /// </summary>
    [QueryProperty("ChatId", "ChatId")]
    [QueryProperty("ChatParticipants", "ChatParticipants")]
    public class ChatParticipantsInsertViewModel : BaseViewModel
    {
        private string _chatId;
        private string _chatParticipants = "";
        private string _userSearchText = "";
        private List<User> _selectedUsers = new List<User>();
        private object _selectedChatUserAddOption;
        private bool _enabledChatButton;

        public ObservableCollection<User> UserCollection { get; } = new ObservableCollection<User>();

        /// <summary>
        /// Replaced as a whole each time ChatParticipants is set, never merged.
        /// </summary>
        public List<User> InitialUsers { get; private set; } = new List<User>();

        /// <summary>
        /// Meaning is the includeHistory value the service takes.
        /// </summary>
        public List<GenericEnum> AddOptions { get; } = new List<GenericEnum>
        {
            new GenericEnum("true", "Include conversation history"),
            new GenericEnum("false", "Don't include conversation history")
        };

        public string ChatId
        {
            get => _chatId;
            set
            {
                _chatId = value;
                OnPropertyChanged(nameof(ChatId));
            }
        }

        public string ChatParticipants
        {
            get => _chatParticipants;
            set
            {
                // Percent-encoding is undone before parsing, e.g. "%5B%5D" becomes "[]"; a null
                // value is treated as empty.
                _chatParticipants = Uri.UnescapeDataString(value ?? string.Empty);
                OnPropertyChanged(nameof(ChatParticipants));
                // Malformed JSON throws a JsonException out of this setter.
                InitialUsers = JsonConvert.DeserializeObject<List<User>>(_chatParticipants);
                // Current members are not offered again.
                UserCollection.Where(user => !IsOffered(user)).ToList().ForEach(user => UserCollection.Remove(user));
            }
        }

        /// <summary>
        /// Setting a text also asks the service for matching users and offers those not yet listed.
        /// </summary>
        public string UserSearchText
        {
            get => _userSearchText;
            set
            {
                _userSearchText = value;
                OnPropertyChanged(nameof(UserSearchText));
                // Each change starts its own unawaited search; its results are appended when it
                // finishes, in whatever order the searches complete.
                SearchUsers(value);
            }
        }

        public List<User> SelectedUsers
        {
            get => _selectedUsers;
            set
            {
                _selectedUsers = value;
                OnPropertyChanged(nameof(SelectedUsers));
                EnabledChatButton = _selectedUsers.Count > 0;
            }
        }

        /// <summary>
        /// Has no default, so it stays null until an AddOptions entry is picked.
        /// </summary>
        public object SelectedChatUserAddOption
        {
            get => _selectedChatUserAddOption;
            set
            {
                _selectedChatUserAddOption = value;
                OnPropertyChanged(nameof(SelectedChatUserAddOption));
            }
        }

        public bool EnabledChatButton
        {
            get => _enabledChatButton;
            set
            {
                _enabledChatButton = value;
                OnPropertyChanged(nameof(EnabledChatButton));
            }
        }

        /// <summary>
        /// Results are checked against InitialUsers when they arrive, not when the search starts;
        /// any that land before ChatParticipants is set are pruned by its setter.
        /// </summary>
        public ChatParticipantsInsertViewModel()
        {
            SearchUsers(UserSearchText);
        }

        /// <summary>
        /// E.g. signed-in user 5 and members [5, 8]: users 5 and 8 are refused, user 9 is offered.
        /// </summary>
        private bool IsOffered(User user)
        {
            return user.UserId != App.AuthService.UserInfo.UserId
                   && InitialUsers.All(member => member.UserId != user.UserId);
        }

        private async void SearchUsers(string searchText)
        {
            var users = await SearchUtil.SearchUsers(searchText);
            UserCollection.AddRange(users.Where(user => IsOffered(user)
                && UserCollection.All(listed => listed.UserId != user.UserId)).ToList());
        }
    }
}
