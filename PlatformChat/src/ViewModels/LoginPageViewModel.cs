using System.Threading.Tasks;
using PlatformChat.Models.Authorization;
using PlatformChat.Service;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// View model of the login form; the stored credentials and biometrics flag live in secure
    /// storage under SecureStorageKey.
    /// </summary>
    public class LoginPageViewModel : BaseViewModel
    {
        private string _username;
        private string _password;
        private string _errorMessage;
        private bool _isLoginInProgress;

        public string Username
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(IsLoginButtonEnabled));
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
                OnPropertyChanged(nameof(IsLoginButtonEnabled));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public bool IsLoginButtonEnabled => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

        public bool IsLoginInProgress
        {
            get => _isLoginInProgress;
            set
            {
                _isLoginInProgress = value;
                OnPropertyChanged(nameof(IsLoginInProgress));
            }
        }

        /// <summary>
        /// On success the credentials are kept for biometric login and AppShell replaces the login
        /// page; otherwise the status is shown in ErrorMessage.
        /// </summary>
        public async Task OnLogin()
        {
            ErrorMessage = string.Empty;
            IsLoginInProgress = true;
            var status = await App.AuthService.Login(new Login { Username = Username, Password = Password });
            IsLoginInProgress = false;
            switch (status)
            {
                case AuthorizationService.StatusSuccess:
                    await UpdateStoredUsername(Username);
                    await UpdateStoredPassword(Password);
                    Application.Current.Properties["HasLoggedIn"] = true;
                    Application.Current.MainPage = new AppShell();
                    Task.Run(async () =>
                    {
                        // The usage tags follow the user now logged in, not one logged in before.
                        await App.RalleroLoggingService.ResetTenantAndApplicationName();
                        await App.RalleroLoggingService.StartRalleroSend();
                    });
                    break;
                case AuthorizationService.StatusDisabled:
                    ErrorMessage = "Your account is disabled.";
                    break;
                case AuthorizationService.StatusLocked:
                    ErrorMessage = "Your account is locked.";
                    break;
                case AuthorizationService.StatusExpired:
                    ErrorMessage = "Your password has expired.";
                    break;
                default:
                    ErrorMessage = "Invalid username or password.";
                    break;
            }
        }

        public static Task<string> RetrieveStoredUsername() => SecureStorage.GetAsync(SecureStorageKey.Username);

        public static Task<string> RetrieveStoredPassword() => SecureStorage.GetAsync(SecureStorageKey.Password);

        public static Task<string> RetrieveUseBiometricsFlag() => SecureStorage.GetAsync(SecureStorageKey.UseBiometrics);

        public static Task UpdateStoredUsername(string username) => SecureStorage.SetAsync(SecureStorageKey.Username, username);

        public static Task UpdateStoredPassword(string password) => SecureStorage.SetAsync(SecureStorageKey.Password, password);

        public static Task UpdateUseBiometricsFlag(string useBiometrics) => SecureStorage.SetAsync(SecureStorageKey.UseBiometrics, useBiometrics);
    }
}
