/*
 * A tenant picker page that hides the tab bar and binds to a new TenantViewModel. Picking a tenant
 * other than the current one switches tenant, broadcasts a change message, then navigates back one
 * level.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;
using PlatformChat.Models.Tenant;
using PlatformChat.Utility;
using PlatformChat.ViewModels;

namespace PlatformChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TenantsPage : ContentPage
    {
        readonly TenantViewModel tenantViewModel;
        public TenantsPage()
        {
            InitializeComponent();

            Shell.SetTabBarIsVisible(this, false);

            tenantViewModel = new TenantViewModel();

            BindingContext = tenantViewModel;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Subscriptions are cleared every time the page disappears, not only when it is
            // closed.
            tenantViewModel.ClearSubscriptions();
        }

        async void OnClick(object sender, SelectedItemChangedEventArgs e)
        {
            var tenant = e.SelectedItem as PlatformTenant;

            // Reselecting the current tenant does nothing; a null CurrentTenant counts as
            // different, so any pick switches.
            if (tenantViewModel.CurrentTenant?.TenantId != tenant.TenantId)
            {
                await App.AuthService.SwitchTenant(tenant.TenantId);
                // The message is sent only after the awaited switch has finished.
                MessagingCenter.Send(this, ViewModelMessageNames.ChangeTenant);
                await Shell.Current.GoToAsync("..");
            }
        }
    }
}
