/*
 * View model for a tenant picker. On construction it loads the logged-in user, lists that user's
 * accesses, marks the tenant matching the session's tenant id as current and offers the remaining
 * tenants. CurrentTenant drives SaveButtonEnabled, which is on only while the chosen tenant
 * differs from the session's tenant; a ChangeTenant message from TenantsPage turns it off. The
 * subscription made in the constructor stays active until ClearSubscriptions is called.
 */
using PlatformChat.Models.Tenant;
using PlatformChat.Models.User;
using PlatformChat.Utility;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace PlatformChat.ViewModels
{
    class TenantViewModel : BaseViewModel
    {
        #region Private Fields

        private Models.User.User _user;
        private ObservableCollection<PlatformUserAccess> _accesses;
        private ObservableCollection<PlatformTenant> _tenants;
        private PlatformTenant _currentTenant;
        private bool _saveButtonEnabled;

        #endregion

        #region Public Properties

        public ObservableCollection<PlatformUserAccess> Accesses
        {
            get => _accesses;
            set
            {
                _accesses = value;
                OnPropertyChanged(nameof(Accesses));
            }
        }

        public Models.User.User CurrentUser
        {
            get => _user;
            set
            {
                _user = value;
                OnPropertyChanged(nameof(CurrentUser));
            }
        }

        public ObservableCollection<PlatformTenant> Tenants
        {
            get => _tenants;
            set
            {
                _tenants = value;
                OnPropertyChanged(nameof(Tenants));
            }
        }

        public PlatformTenant CurrentTenant
        {
            get => _currentTenant;
            set
            {
                _currentTenant = value;
                // Choosing a tenant other than the session's enables saving, and assigning the
                // session's own tenant disables it.
                SaveButtonEnabled = _currentTenant?.TenantId != App.AuthService.UserInfo.TenantId;
                OnPropertyChanged(nameof(CurrentTenant));
            }
        }

        public bool SaveButtonEnabled
        {
            get => _saveButtonEnabled;
            set
            {
                _saveButtonEnabled = value;
                OnPropertyChanged(nameof(SaveButtonEnabled));
            }
        }

        #endregion

        public TenantViewModel()
        {
            Initialize();
            MessagingCenter.Subscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant, OnTenantChanged);
        }

        #region Public Methods

        public void ClearSubscriptions()
        {
            MessagingCenter.Unsubscribe<TenantsPage>(this, ViewModelMessageNames.ChangeTenant);
        }

        #endregion

        #region Private Methods

        private void OnTenantChanged(TenantsPage sender)
        {
            SaveButtonEnabled = false;
        }

        /// <summary>
        /// Because this is async void, the constructor does not wait for it: the properties fill in
        /// later and raise change notifications. Any failure, including a user with no access to
        /// the session tenant, which leaves CurrentTenant null, is only written to the console.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                CurrentUser = await App.ChatUserService.GetLoginUser(App.AuthService.UserInfo.UserId);
                Accesses = new ObservableCollection<PlatformUserAccess>(CurrentUser.Access);
                SetCurrentTenant();
                // Tenants excludes the current tenant, so this list must be built after
                // SetCurrentTenant.
                var otherTenants = CurrentUser.Access
                    .Where(access => CurrentTenant.TenantId != access.Tenant.TenantId)
                    .Select(access => access.Tenant);
                Tenants = new ObservableCollection<PlatformTenant>(otherTenants);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void SetCurrentTenant()
        {
            // FirstOrDefault yields null when no access entry matches the session tenant id.
            CurrentTenant = CurrentUser.Access
                .Where(access => access.Tenant.TenantId == App.AuthService.UserInfo.TenantId)
                .Select(access => access.Tenant)
                .FirstOrDefault();
        }

        #endregion
    }
}
