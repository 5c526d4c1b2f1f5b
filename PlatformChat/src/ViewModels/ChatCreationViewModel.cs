/*
 * Backs the screen for starting a chat. The constructor starts two async void calls, a profile
 * load for the signed-in user and an empty-text user search; both finish after it returns, so
 * CurrentUser and UserCollection fill in later. Search results leave out the signed-in user and
 * ids already listed.
 */
using PlatformChat.Models.User;
using PlatformChat.Utility;
using PlatformChat.Utility.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// Picks the users of a new chat from the tenant's other users.
    /// </summary>
    public class ChatCreationViewModel : BaseViewModel
    {
        private User _currentUser;
        private string _userSearchText = "";
        private List<User> _selectedUserCollection = new List<User>();
        private bool _enabledChatButton;

        public ObservableCollection<User> UserCollection { get; } = new ObservableCollection<User>();

        public User CurrentUser
        {
            get => _currentUser;
            set
            {
                _currentUser = value;
                OnPropertyChanged(nameof(CurrentUser));
            }
        }

        public string UserSearchText
        {
            get => _userSearchText;
            set
            {
                _userSearchText = value;
                OnPropertyChanged(nameof(UserSearchText));
            }
        }

        public List<User> SelectedUserCollection
        {
            get => _selectedUserCollection;
            set
            {
                _selectedUserCollection = value;
                OnPropertyChanged(nameof(SelectedUserCollection));
                // A null list throws here; an empty one disables the button, and any user enables
                // it.
                EnabledChatButton = _selectedUserCollection.Count > 0;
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

        public ChatCreationViewModel()
        {
            LoadCurrentUser();
            SearchUsers(UserSearchText);
        }

        /// <summary>
        /// Being async void, a failed lookup cannot be caught by the constructor that starts it.
        /// </summary>
        private async void LoadCurrentUser()
        {
            CurrentUser = await App.ChatUserService.GetLoginUser(App.AuthService.UserInfo.UserId);
        }

        private async void SearchUsers(string searchText)
        {
            var users = await SearchUtil.SearchUsers(searchText);
            // ToList runs the filter before anything is added, so the already-listed check sees
            // only earlier batches; two results with one id in one batch are both added.
            UserCollection.AddRange(users.Where(user => user.UserId != App.AuthService.UserInfo.UserId
                && UserCollection.All(listed => listed.UserId != user.UserId)).ToList());
        }
    }
}
