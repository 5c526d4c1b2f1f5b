/*
 * Login page code-behind that binds a view model and offers biometric login in place of typed
 * credentials. The constructor starts a biometric attempt right away, and the login button runs
 * DoLogin. On first use DoLogin asks whether to enable biometrics and saves the answer. Later it
 * either retries the biometric prompt or logs in with what was typed. The biometrics flag is
 * stored as a string: empty when unset, otherwise "True" or "False" from bool.ToString.
 */
using System;
using System.Threading.Tasks;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using PlatformChat.ViewModels;
using PlatformChat.Utility;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PlatformChat
{
    public partial class LoginPage : ContentPage
    {
        public LoginPageViewModel LoginPageViewModel { get; set; }
    
        public LoginPage()
        {
            InitializeComponent();
            LoginPageViewModel = new LoginPageViewModel();
            BindingContext = LoginPageViewModel;
            // A constructor cannot await, so the attempt is discarded and runs while the page
            // appears.
            _ = TryBiometricLogin();
        }

        /// <summary>
        /// Attempts to login with biometrics; true when the prompt accepted the user and the login started
        /// </summary>
        private async Task<bool> TryBiometricLogin()
        {
            //You can't sideload an app onto a device after you have used TestFlight, so this needs to be checked here
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On a first iOS launch with no HasLoggedIn property, the stored credentials and
                // flag are blanked, so the check below fails and false is returned.
                if (VersionTracking.IsFirstLaunchEver && !Application.Current.Properties.ContainsKey("HasLoggedIn"))
                {
                    LoginPageViewModel.UpdateStoredPassword(string.Empty);
                    LoginPageViewModel.UpdateStoredUsername(string.Empty);
                    LoginPageViewModel.UpdateUseBiometricsFlag(string.Empty);
                }
            }
            
            // Passing false asks whether biometrics alone are available, without a device passcode
            // fallback.
            var deviceBiometricsAvailable = await CrossFingerprint.Current.IsAvailableAsync(false);
            var passwordStored = await LoginPageViewModel.RetrieveStoredPassword();
            var useBiometricsPreference = await LoginPageViewModel.RetrieveUseBiometricsFlag();
            // IsNullOrEmpty is checked before bool.Parse, so an unset flag short-circuits instead
            // of making Parse throw.
            if (!string.IsNullOrEmpty(useBiometricsPreference) 
                && bool.Parse(useBiometricsPreference) 
                && deviceBiometricsAvailable
                && !string.IsNullOrEmpty(passwordStored))
            {
                var result = await CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration("Authentication", "Please confirm fingerprint to login"));
                if (result.Authenticated)
                {
                    // Stored credentials replace whatever was typed, so OnLogin uses the saved
                    // account.
                    LoginPageViewModel.Username = await LoginPageViewModel.RetrieveStoredUsername();
                    LoginPageViewModel.Password = await LoginPageViewModel.RetrieveStoredPassword();
                    LoginPageViewModel.OnLogin();
                    return true;
                }
            }
            return false;
        }

        private async void DoLogin()
        {
            var useBiometricsFlag = await LoginPageViewModel.RetrieveUseBiometricsFlag();
            var passwordStored = await LoginPageViewModel.RetrieveStoredPassword();

            //Notify user of new security feature for biometrics
            if (string.IsNullOrEmpty(useBiometricsFlag))
            {
                // If the type is neither Face nor Fingerprint, no alert is shown and result stays
                // false. The flag is then saved as "False", and later clicks take the final else
                // branch.
                var deviceType = await CrossFingerprint.Current.GetAuthenticationTypeAsync();
                bool result = false;
                if (deviceType == AuthenticationType.Face)
                {
                    result = await DisplayAlert("Face ID?", "Do you want to use Face ID to authenticate in the future?", "Yes", "No");
                }
                else if (deviceType == AuthenticationType.Fingerprint)
                {
                    result = await DisplayAlert("Fingerprint Login?", "Do you want to use your fingerprint to authenticate in the future?", "Yes", "No");
                }
                // Saving the answer makes the flag non-empty, so this prompt appears only once.
                LoginPageViewModel.UpdateUseBiometricsFlag(result.ToString());
                LoginPageViewModel.OnLogin();
            }
            else if (bool.Parse(useBiometricsFlag) && !string.IsNullOrEmpty(passwordStored))
            {
                // With biometrics enabled and a password stored, the button goes to the biometric
                // prompt first; the typed credentials are used when it is unavailable or refuses.
                if (!await TryBiometricLogin())
                {
                    LoginPageViewModel.OnLogin();
                }
            }
            else
            {
                LoginPageViewModel.OnLogin();
            }
        }
        
        private void OnLoginButtonClicked(object sender, EventArgs e)
        {
            // DoLogin is async void, so the handler returns before the login finishes.
            DoLogin();
        }
    }
}
