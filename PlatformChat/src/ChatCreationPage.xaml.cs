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
            string selection = e?.Value?.ToString();
            if (!string.IsNullOrEmpty(selection))
            {
                var selectedItems = (IList<object>)e.Value;
                // Items that are not User become null entries.
                IEnumerable<User> selectedUsers = selectedItems.Select(user => user as User);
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
            // The current user joins a copy, so the selection stays as picked for a later tap.
            var participants = new List<User>(_chatCreationViewModel.SelectedUserCollection) { _chatCreationViewModel.CurrentUser };
            var participantsJson = JsonConvert.SerializeObject(participants);
            // The participant list travels as escaped JSON in the query string, and the receiving
            // page unescapes the ChatParticipants parameter and parses it back into users.
            await Shell.Current.GoToAsync($"{nameof(ChatMessagesPage)}?ChatParticipants={Uri.EscapeDataString(participantsJson)}");
        }

    }
}
