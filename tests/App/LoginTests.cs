/*
 * Drives the login page through AppDriver: each credential set must either reach AppShell as the
 * matching store user or keep the login page with the service's status text. The login button is
 * checked to stay disabled until both fields are filled. Biometric login is tested by swapping
 * CrossFingerprint.Current for a sensor object that accepts or refuses and records each prompt,
 * and by writing the stored username, password and biometrics flag through LoginPageViewModel's
 * static methods. Each biometric test puts back the original sensor and a "False" flag in finally,
 * so later launches do not prompt.
 */
using System.Linq;
using System.Threading.Tasks;
using AndroidHost;
using PlatformChat.Tests.Support;
using PlatformChat.ViewModels;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms;
using Xunit;
using PlatformChatApp = PlatformChat.App;

namespace PlatformChat.Tests.App
{
    /// <summary>
    /// A1 and A2: LoginPage with typed credentials and with the biometric prompt.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// The stored biometrics flag as text, "True" or "False" after the toggles below.
        /// </summary>
        private static Task<string> StoredFlag() => LoginPageViewModel.RetrieveUseBiometricsFlag();

        [Theory]
        [InlineData("anna.berg", "anna-pass", null)]
        [InlineData("dora.fox", "dora-pass", "Your account is disabled.")]
        [InlineData("lou.grant", "lou-pass", "Your account is locked.")]
        [InlineData("eve.hall", "eve-pass", "Your password has expired.")]
        [InlineData("anna.berg", "wrong-pass", "Invalid username or password.")]
        public void A1_LoginShowsTheShellOrStaysWithTheStatusText(string userName, string password, string error)
        {
            AppDriver.Launch();
            var page = (LoginPage)AppDriver.MainPage;
            AppDriver.TypeCredentialsAndTapLogin(userName, password);
            // A null error marks the row that must log in.
            if (error == null)
            {
                AppDriver.Until(() => Application.Current.MainPage is AppShell, "AppShell");
                // The app's signed-in user must be the store's user with that name.
                Assert.Equal(Stands.Chat.Store.User(userName).UserId, PlatformChatApp.AuthService.UserInfo.UserId);
                AppDriver.LogOut((AppShell)AppDriver.MainPage);
                return;
            }
            var label = Host.RunOnMainThread(() => page.FindByName<Label>("ErrorMessageLabel"));
            AppDriver.Until(() => label.Text == error, "the error text");
            var button = AppDriver.Find<Button>(page).Single();
            // A failed login keeps the login page as the main page with the login button still
            // visible.
            Assert.Equal((true, true), Host.RunOnMainThread(() => (Application.Current.MainPage == page, button.IsVisible)));
        }

        [Fact]
        public void A1_AnEmptyFieldLeavesTheLoginButtonDisabled()
        {
            AppDriver.Launch();
            var page = (LoginPage)AppDriver.MainPage;
            var entries = AppDriver.Find<Entry>(page);
            var button = AppDriver.Find<Button>(page).Single();
            // All edits run in one main-thread call; the states are read after empty fields,
            // username only, password only, then both.
            var enabled = Host.RunOnMainThread(() =>
            {
                var states = new[] { button.IsEnabled, false, false, false };
                entries[0].Text = "anna.berg";
                states[1] = button.IsEnabled;
                entries[0].Text = "";
                entries[1].Text = "anna-pass";
                states[2] = button.IsEnabled;
                entries[0].Text = "anna.berg";
                states[3] = button.IsEnabled;
                return states;
            });
            // Only the last state, both fields filled, enables the button.
            Assert.Equal(new[] { false, false, false, true }, enabled);
        }

        [Fact]
        public async Task A2_BiometricLoginIsOfferedSwitchedInTheFlyoutAndLogsInOnTheNextLaunch()
        {
            var original = CrossFingerprint.Current;
            var sensor = new StandInFingerprint(AuthenticationType.Fingerprint, accepts: true);
            try
            {
                CrossFingerprint.Current = sensor;
                // An empty flag means no choice has been stored yet, so the first login offers
                // biometric login.
                await LoginPageViewModel.UpdateUseBiometricsFlag(string.Empty);
                AppDriver.Launch();
                AppDriver.TypeCredentialsAndTapLogin("cara.diaz", "cara-pass");
                // Answering Yes stores the flag as "True".
                AppDriver.AnswerDialog("Fingerprint Login?", "Yes");
                AppDriver.Until(() => Application.Current.MainPage is AppShell, "AppShell");
                Assert.Equal("True", await StoredFlag());

                var shell = (AppShell)AppDriver.MainPage;
                // The switch lives in the shell's flyout header and must show the stored flag.
                var toggle = AppDriver.Find<Switch>(Host.RunOnMainThread(() => ((IShellController)shell).FlyoutHeader)).Single();
                AppDriver.Until(() => toggle.IsToggled, "the flyout switch on");
                // Each toggle writes the flag at once: off gives "False", on gives "True".
                Host.RunOnMainThread(() => toggle.IsToggled = false);
                Assert.Equal("False", await StoredFlag());
                Host.RunOnMainThread(() => toggle.IsToggled = true);
                Assert.Equal("True", await StoredFlag());
                // Neither the typed login nor the toggles prompted the sensor.
                Assert.Empty(sensor.Prompts);
                // Logged out without the sensor, or the login page the log-out shows would prompt at once.
                CrossFingerprint.Current = original;
                AppDriver.LogOut(shell);

                // With the sensor back and the flag on, the next launch prompts once and logs in
                // with no typing, as the user from the first login.
                CrossFingerprint.Current = sensor;
                AppDriver.Launch();
                AppDriver.Until(() => Application.Current.MainPage is AppShell, "the prompt to log in");
                Assert.Single(sensor.Prompts);
                Assert.Equal(3, PlatformChatApp.AuthService.UserInfo.UserId);
                CrossFingerprint.Current = original;
                AppDriver.LogOut((AppShell)AppDriver.MainPage);
            }
            finally
            {
                // Restores the sensor and a "False" flag even when an assertion fails, so later
                // launches start without biometric login.
                CrossFingerprint.Current = original;
                await LoginPageViewModel.UpdateUseBiometricsFlag("False");
            }
        }

        [Fact]
        public async Task A2_ASensorThatRefusesLeavesLoginPageAndTheTypedCredentialsLogIn()
        {
            var original = CrossFingerprint.Current;
            var sensor = new StandInFingerprint(AuthenticationType.Fingerprint, accepts: false);
            try
            {
                CrossFingerprint.Current = sensor;
                // Stored credentials and an on flag make the launch prompt at once.
                await LoginPageViewModel.UpdateStoredUsername("anna.berg");
                await LoginPageViewModel.UpdateStoredPassword("anna-pass");
                await LoginPageViewModel.UpdateUseBiometricsFlag("True");
                AppDriver.Launch();
                // Waits for the prompt; the refusing sensor should leave the login page in place.
                AppDriver.Until(() => sensor.Prompts.Count == 1, "the prompt");
                // A login that went ahead would be in progress or done by now.
                var page = Assert.IsType<LoginPage>(AppDriver.MainPage);
                // No login is running and no user is set.
                Assert.Equal((false, null), Host.RunOnMainThread(() => (page.LoginPageViewModel.IsLoginInProgress, (object)PlatformChatApp.AuthService.UserInfo)));

                // The login button prompts again, then logs in with the typed credentials.
                AppDriver.TypeCredentialsAndTapLogin("cara.diaz", "cara-pass");
                // The typed login still goes through after the second prompt.
                AppDriver.Until(() => Application.Current.MainPage is AppShell, "AppShell");
                // Two prompts in all, and the signed-in user is user 3, whose credentials were
                // typed.
                Assert.Equal((2, 3L), (sensor.Prompts.Count, PlatformChatApp.AuthService.UserInfo.UserId));
                CrossFingerprint.Current = original;
                AppDriver.LogOut((AppShell)AppDriver.MainPage);
            }
            finally
            {
                CrossFingerprint.Current = original;
                await LoginPageViewModel.UpdateUseBiometricsFlag("False");
            }
        }
    }
}
