using System;
using System.Collections.Generic;
using System.Linq;
using AndroidHost;
using PlatformChat.Droid;
using Xamarin.Forms;
using Xunit;

namespace PlatformChat.Tests.Support
{
    /// <summary>
    /// Starts the app as the program does (the host launches MainActivity, pointed at the
    /// stand-ins) and drives its pages as a user would.
    /// </summary>
    public static class AppDriver
    {
        public static void Launch()
        {
            _ = Stands.Collector;
            _ = Stands.Chat;
            Host.Launch<MainActivity>();
        }

        public static Page MainPage => Host.RunOnMainThread(() => Application.Current.MainPage);

        public static void Until(Func<bool> condition, string what, int seconds = 15) =>
            Assert.True(Host.WaitFor(condition, TimeSpan.FromSeconds(seconds)), "timed out waiting for " + what);

        /// <summary>Every element below root, depth first, as the page holds them.</summary>
        public static IEnumerable<Element> Descendants(Element root)
        {
            foreach (var child in ((IElementController)root).LogicalChildren)
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        public static List<T> Find<T>(Element root) where T : Element =>
            Host.RunOnMainThread(() => Descendants(root).OfType<T>().ToList());

        /// <summary>Types the credentials into LoginPage and taps its button.</summary>
        public static void TypeCredentialsAndTapLogin(string userName, string password)
        {
            Host.RunOnMainThread(() =>
            {
                var page = (LoginPage)Application.Current.MainPage;
                var entries = Descendants(page).OfType<Entry>().ToList();
                entries[0].Text = userName;
                entries[1].Text = password;
                ((IButtonController)Descendants(page).OfType<Button>().Single()).SendClicked();
            });
        }

        /// <summary>Launches the app and logs in through LoginPage; ends once AppShell shows.</summary>
        public static AppShell LaunchAndLogIn(string userName, string password)
        {
            Launch();
            TypeCredentialsAndTapLogin(userName, password);
            Until(() => Application.Current.MainPage is AppShell, "AppShell");
            return (AppShell)MainPage;
        }

        /// <summary>Waits for the dialog (alert or action sheet) with that title and taps its button.</summary>
        public static void AnswerDialog(string title, string button)
        {
            Dialog dialog = null;
            Until(() => (dialog = Host.Dialogs.FirstOrDefault(d => d.Title == title)) != null, "the dialog \"" + title + "\"");
            dialog.Answer(button);
        }

        /// <summary>Taps the flyout menu item with that text ("Switch Tenant", "Log Out").</summary>
        public static void ActivateFlyoutItem(Shell shell, string title) =>
            Host.RunOnMainThread(() => ((IMenuItemController)shell.Items.Single(item => item.Title == title)).Activate());

        /// <summary>Logs out through the flyout's "Log Out" and its "Continue"; ends once LoginPage shows.</summary>
        public static void LogOut(Shell shell)
        {
            ActivateFlyoutItem(shell, "Log Out");
            AnswerDialog("Confirm Log Out", "Continue");
            Until(() => Application.Current.MainPage is LoginPage, "LoginPage");
        }
    }
}
