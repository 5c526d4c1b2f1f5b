using Newtonsoft.Json;
using PlatformChat.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PlatformChat.Models.User;
using Syncfusion.XForms.ComboBox;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatCreationPage : ContentPage
    {
        private readonly ChatCreationViewModel _chatCreationViewModel;
        public ChatCreationPage()
        {
            InitializeComponent();
            Shell.SetTabBarIsVisible(this, false);
            _chatCreationViewModel = new ChatCreationViewModel();
            BindingContext = _chatCreationViewModel;
        }
        void OnUserSelectionChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // An empty selection arrives as null or an empty string, so it resets to an empty list
            // instead of casting.
            string res = e?.Value?.ToString();
            if (!string.IsNullOrEmpty(res))
            {
                var selectedObject = (IList<object>)e.Value;
                // Items that are not User become null entries.
                IEnumerable<User> selectedUsers = selectedObject.Select(user => user as User);
                _chatCreationViewModel.SelectedUserCollection = new List<User>(selectedUsers);
            }
            else
            {
                _chatCreationViewModel.SelectedUserCollection = new List<User>();
            }
        }

        async void OnCreateChat(object sender, EventArgs e)
        {
            Routing.RegisterRoute(nameof(ChatMessagesPage), typeof(ChatMessagesPage));
            // SelectedUserCollection is mutated in place, so the current user is appended on every
            // tap; a second tap before navigation completes adds them twice.
            _chatCreationViewModel.SelectedUserCollection.Add(_chatCreationViewModel.CurrentUser);
            var selectedUserCollection = JsonConvert.SerializeObject(_chatCreationViewModel.SelectedUserCollection);
            // The participant list travels as raw JSON in the query string, and the receiving page
            // must parse the ChatParticipants parameter back into users.
            await Shell.Current.GoToAsync($"{nameof(ChatMessagesPage)}?ChatParticipants={selectedUserCollection}");
        }

    }
}
