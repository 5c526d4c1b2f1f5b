using System;
#if __IOS__
using Xam.Shell.Badge;
#endif

using PlatformChat.Models.Push;
using PlatformChat.Service;
using PlatformChat.Utility;
using PlatformChat.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        private readonly MainTabViewModel _mainTabViewModel;
        private readonly INotificationRegistrationService _notificationRegistrationService;
        public const string MainAppNavigationName = "PlatformChat.AppShell";

        public AppShell(bool initialize = true)
        {
            InitializeComponent();

            _mainTabViewModel = new MainTabViewModel(initialize);
            BindingContext = _mainTabViewModel;
            
            _notificationRegistrationService = ServiceContainer.Resolve<INotificationRegistrationService>();
            ServiceContainer.Resolve<IPushNotificationActionService>().ActionTriggered += NotificationActionTriggered;

         
            SetupSubscriptions();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            _mainTabViewModel.CleanUpResources();
        }

        public void ClearResources()
        {
            _mainTabViewModel.CleanUpResources();
        }

        private async void OnTenantMenuClicked(object sender, EventArgs e)
        {
            FlyoutIsPresented = false;
            Routing.RegisterRoute("TenantsPage", typeof(TenantsPage));
            await Shell.Current.GoToAsync("TenantsPage");
        }

        private async void OnLogOutClicked(object sender, EventArgs e)
        {
            var result = await DisplayActionSheet("Confirm Log Out", "Cancel", "Continue");
            if (result == "Continue")
            {
                App.AppEventService.SendAppLogOutEvent();
            }
        }

        void SetupSubscriptions()
        {
            _notificationRegistrationService.RegisterDeviceAsync().ContinueWith(task =>
                Console.WriteLine(task.IsFaulted ? $"Device registration failed: {task.Exception.GetBaseException().Message}" : "Device Registered"));

            //invoked when a user has changed their tenant
            MessagingCenter.Subscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant, (sender) =>
            {
                _notificationRegistrationService.RegisterDeviceAsync();
            });
        }

        private void NotificationActionTriggered(object sender, PushNotificationAction action) {
            Console.WriteLine($"{action} action received");
        }

        private void OnToggled(object sender, ToggledEventArgs e)
        {
            _mainTabViewModel.IsBiometricLoginEnabled = e.Value;
            LoginPageViewModel.UpdateUseBiometricsFlag(e.Value.ToString());
        }
    }
}
