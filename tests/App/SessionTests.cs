/*
 * Drives a launched app through its shell to check what a logged-in session does: switching
 * tenant, logging out from the flyout or after a long stay in the background, and which usage
 * records reach the collector. The helpers wait with AppDriver.Until and read or set UI state
 * inside Host.RunOnMainThread. ChatList is the common resting point: SwitchToTheOtherTenant and
 * SendMessage both end there. Private fields of the logging service, the app and the host's timer
 * set are read or written by reflection. This lets the tests watch the send timer, shorten a
 * suspension and fire timers early. Each test ends logged out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using AndroidHost;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Tenant;
using PlatformChat.Models.Utility;
using PlatformChat.Service;
using PlatformChat.Tests.Support;
using PlatformChat.ViewModels;
using Xamarin.Forms;
using Xunit;
using PlatformChatApp = PlatformChat.App;

namespace PlatformChat.Tests.App
{
    /// <summary>
    /// A10 tenant switch, A11 log-out and A13 usage logging: what a session does after the login.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// Reads the private _timerIsActive flag of the app's current RalleroLoggingService by
        /// reflection. The A13 tests wait for it to become true after login and expect it to be
        /// false once the app sleeps or logs out.
        /// </summary>
        private static bool SendTimerRunning => (bool)typeof(RalleroLoggingService)
            .GetField("_timerIsActive", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlatformChatApp.RalleroLoggingService);

        /// <summary>
        /// Waits until the shell shows ChatsPage, then returns that page's ChatViewModel. The
        /// binding context is read on the main thread because the page belongs to the UI.
        /// </summary>
        private static ChatViewModel ChatList(Shell shell)
        {
            AppDriver.Until(() => shell.CurrentPage is ChatsPage, "the chat list");
            return Host.RunOnMainThread(() => (ChatViewModel)shell.CurrentPage.BindingContext);
        }

        /// <summary>Flyout "Switch Tenant", then the one other tenant in TenantsPage's list; ends back on the chat list.</summary>
        private static void SwitchToTheOtherTenant(Shell shell)
        {
            AppDriver.ActivateFlyoutItem(shell, "Switch Tenant");
            AppDriver.Until(() => shell.CurrentPage is TenantsPage, "TenantsPage");
            var list = AppDriver.Find<ListView>(Host.RunOnMainThread(() => shell.CurrentPage)).Single();
            // Waiting for exactly one item lets the list finish loading and also makes the Single
            // below unambiguous. If the user had more than one other tenant, this wait would time
            // out.
            AppDriver.Until(() => list.ItemsSource?.Cast<object>().Count() == 1, "the other tenant listed");
            // Setting SelectedItem is what starts the switch. The helper then waits for the chat
            // list, not for the switch itself.
            Host.RunOnMainThread(() => list.SelectedItem = list.ItemsSource.Cast<PlatformTenant>().Single());
            ChatList(shell);
        }

        /// <summary>Opens the chat from the list and sends the text through the page's editor and send button.</summary>
        private static void SendMessage(Shell shell, long chatId, string text)
        {
            var chats = ChatList(shell);
            // Chats load asynchronously, so the wanted chat is waited for before it is tapped
            // through the page's ItemTappedCommand.
            AppDriver.Until(() => chats.Chats.Any(c => c.ChatId == chatId), "chat " + chatId + " listed");
            Host.RunOnMainThread(() => ((ChatsPage)shell.CurrentPage).ItemTappedCommand.Execute(chats.Chats.Single(c => c.ChatId == chatId)));
            AppDriver.Until(() => shell.CurrentPage is ChatMessagesPage, "the chat's messages");
            var page = Host.RunOnMainThread(() => (ChatMessagesPage)shell.CurrentPage);
            var sent = false;
            // A fresh object is the subscription key, so Unsubscribe removes only this handler.
            // The handler sets sent only when CreateChatMessage carries the same body, which
            // proves the editor's text went through the send command.
            var subscriber = new object();
            MessagingCenter.Subscribe<ChatMessagesPage, ChatMessage>(subscriber, "CreateChatMessage", (_, message) => sent |= message.Body == text);
            try
            {
                // Setting the text and executing SendTapped happen in one main-thread call, so the
                // command sees the text just set.
                Host.RunOnMainThread(() =>
                {
                    AppDriver.Descendants(page).OfType<Editor>().Single().Text = text;
                    page.SendTapped.Execute(null);
                });
                AppDriver.Until(() => sent, "the message sent");
            }
            finally
            {
                // Unsubscribing in finally means a timed-out wait does not leave a handler behind
                // that would fire during later tests.
                MessagingCenter.Unsubscribe<ChatMessagesPage, ChatMessage>(subscriber, "CreateChatMessage");
            }
            // Besides the app's own message, the chat store must hold a message with the same
            // body.
            Assert.Contains(Stands.Chat.Store.Messages(chatId), m => m.Body == text);
            // Pressing Back returns to the chat list, which is where the callers expect to be.
            Host.PressBack();
            ChatList(shell);
        }

        /// <summary>The usage log records of that event created since the time, as the collector received them.</summary>
        private static List<JsonElement> LogsSince(DateTime since, string eventName) => Stands.Collector.Get("log", "samplemessenger")
            .Select(r => r.Record)
            .Where(r => r.GetProperty("Category_2").GetString() == eventName && r.GetProperty("Timestamp").GetDateTime().ToUniversalTime() >= since)
            .ToList();

        /// <summary>Fires every timer the host holds at once and counts the sends that the current logging service asks for.</summary>
        private static int SendsWhenEveryTimerFires()
        {
            // The service is captured once, so sends from any other logging service that answer
            // the fired timers are not counted.
            var service = PlatformChatApp.RalleroLoggingService;
            var sends = 0;
            var subscriber = new object();
            // Counts SendRalleroEvent messages whose sender is exactly this service. Other senders
            // add 0.
            MessagingCenter.Subscribe<object>(subscriber, "SendRalleroEvent", sender => sends += sender == service ? 1 : 0);
            try
            {
                // The host keeps its timers in a private static HashSet on
                // Xamarin.Forms.AndroidPlatformServices. Each timer is rescheduled to fire now and
                // never again, so a 60 s wait shrinks to one immediate tick.
                var timers = (HashSet<Timer>)typeof(Host).Assembly.GetType("Xamarin.Forms.AndroidPlatformServices")
                    .GetField("Timers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                lock (timers)
                    foreach (var timer in timers)
                        timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                // After the first send, a 500 ms pause lets any further sends arrive before the
                // total is read on the main thread. A total above one means more than one timer of
                // this service fired.
                AppDriver.Until(() => Host.RunOnMainThread(() => sends) > 0, "a send");
                Thread.Sleep(500);
                return Host.RunOnMainThread(() => sends);
            }
            finally
            {
                MessagingCenter.Unsubscribe<object>(subscriber, "SendRalleroEvent");
            }
        }

        /// <summary>
        /// Pulls the tenant name, account name and user id tags from a usage record, in that order,
        /// so a test can compare all three in one tuple.
        /// </summary>
        private static (string Tenant, string Email, string UserId) Tags(JsonElement record) =>
            (record.GetProperty("Category_1").GetString(), record.GetProperty("AccountName").GetString(),
                record.GetProperty("UserID").GetString());

        [Fact]
        public void A10_SwitchTenantChangesTheTokenTheFlyoutAndTheChatList()
        {
            // The flyout header's view model and the chat list's view model are kept across the
            // switch. The later waits therefore check that these same objects update.
            var shell = AppDriver.LaunchAndLogIn("anna.berg", "anna-pass");
            var header = Host.RunOnMainThread(() => (MainTabViewModel)shell.BindingContext);
            var chats = ChatList(shell);
            AppDriver.Until(() => header.CurrentTenantName == "Riverside Health" && chats.Chats.Any(c => c.ChatId == 1), "tenant 1 and its chats");
            // The token before the switch; the switch must replace it.
            var token = PlatformChatApp.AuthService.Token;

            SwitchToTheOtherTenant(shell);
            Assert.Equal(2, PlatformChatApp.AuthService.UserInfo.TenantId);
            Assert.NotEqual(token, PlatformChatApp.AuthService.Token);
            AppDriver.Until(() => header.CurrentTenantName == "Hillcrest Care", "the flyout's tenant name");
            // Every listed chat must belong to tenant 2 in the chat store, so any chat left over
            // from tenant 1 keeps the wait failing.
            AppDriver.Until(() => chats.Chats.Any(c => c.ChatId == 6) && chats.Chats.All(c => Stands.Chat.Store.Chat(c.ChatId.Value).TenantId == 2),
                "the chat list of tenant 2");
            AppDriver.LogOut(shell);
        }

        [Theory]
        [InlineData("Continue", true)]
        [InlineData("Cancel", false)]
        public void A11_FlyoutLogOutAsksFirst(string answer, bool loggedOut)
        {
            var shell = AppDriver.LaunchAndLogIn("ben.carter", "ben-pass");
            ChatList(shell);
            var logOuts = 0;
            var subscriber = new object();
            // LOGOUT messages from AppEventService are counted to show the logout path runs once
            // on Continue and not at all on Cancel.
            MessagingCenter.Subscribe<AppEventService>(subscriber, "LOGOUT", _ => logOuts++);
            try
            {
                AppDriver.ActivateFlyoutItem(shell, "Log Out");
                AppDriver.AnswerDialog("Confirm Log Out", answer);
                // Continue must reach LoginPage after exactly one LOGOUT. Cancel must leave the
                // shell as the main page with no LOGOUT, checked right after the answer.
                if (loggedOut)
                    AppDriver.Until(() => Application.Current.MainPage is LoginPage && logOuts == 1, "LoginPage");
                else
                    Assert.Equal((true, 0), Host.RunOnMainThread(() => (Application.Current.MainPage == shell, logOuts)));
            }
            finally
            {
                MessagingCenter.Unsubscribe<AppEventService>(subscriber, "LOGOUT");
            }
            // Only the cancelled case still has a session to end.
            if (!loggedOut)
                AppDriver.LogOut(shell);
        }

        [Theory]
        [InlineData(16, false)]
        [InlineData(14, true)]
        public void A11_FifteenMinutesInTheBackgroundLogOutAShorterSleepResumes(int minutesAway, bool keepsSession)
        {
            var shell = AppDriver.LaunchAndLogIn("ben.carter", "ben-pass");
            ChatList(shell);
            var resumes = 0;
            var subscriber = new object();
            MessagingCenter.Subscribe<AppEventService>(subscriber, "RESUME", _ => resumes++);
            try
            {
                Host.Sleep();
                var suspendTime = typeof(PlatformChatApp).GetField("_suspendTime", BindingFlags.Instance | BindingFlags.NonPublic);
                var app = Host.RunOnMainThread(() => Application.Current);
                // Moving _suspendTime back by the away time in milliseconds makes the resume see
                // that long an absence without any real wait. For example, 16 minutes is 16 ×
                // 60000 = 960000 ms.
                suspendTime.SetValue(app, (long)suspendTime.GetValue(app) - (long)TimeSpan.FromMinutes(minutesAway).TotalMilliseconds);
                Host.Resume();
                // A 14-minute absence keeps the shell and raises one RESUME. A 16-minute absence
                // returns to LoginPage and raises no RESUME.
                if (keepsSession)
                    Assert.Equal((true, 1), Host.RunOnMainThread(() => (Application.Current.MainPage == shell, resumes)));
                else
                    AppDriver.Until(() => Application.Current.MainPage is LoginPage && resumes == 0, "LoginPage");
            }
            finally
            {
                MessagingCenter.Unsubscribe<AppEventService>(subscriber, "RESUME");
            }
            if (keepsSession)
                AppDriver.LogOut(shell);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A13_ASentMessageIsLoggedTaggedToTheCollectorOnSleepOrLogOut(bool logOut)
        {
            // Records are filtered by timestamp from this moment, so records from earlier runs at
            // the collector are not counted.
            var since = DateTime.UtcNow;
            var shell = AppDriver.LaunchAndLogIn("anna.berg", "anna-pass");
            // The message is sent only once the send timer runs, which ties the event to this
            // session's logging service.
            AppDriver.Until(() => SendTimerRunning, "the 60 s send timer");
            // A unique body keeps this message apart from messages sent by other runs.
            SendMessage(shell, 1, "usage " + Guid.NewGuid());
            if (logOut)
                AppDriver.LogOut(shell);
            else
                Host.Sleep();
            // Both sleep and logout must stop the send timer. The record still has to reach the
            // collector, so it goes out at that step and not on a later tick.
            Assert.False(SendTimerRunning);
            AppDriver.Until(() => LogsSince(since, "SendMessage").Count == 1, "the SendMessage record at the collector");
            // The record carries the session's tenant name, account name and user id.
            Assert.Equal(("Riverside Health", "anna.berg", "1"), Tags(LogsSince(since, "SendMessage")[0]));
            // After sleep the session is still open, so the test resumes the app and then logs
            // out.
            if (!logOut)
            {
                Host.Resume();
                AppDriver.LogOut(shell);
            }
        }

        [Fact]
        public void A13_EventsCarryTheTenantAndUserOfTheSessionAfterAnotherLoginAndATenantSwitch()
        {
            var since = DateTime.UtcNow;
            var shell = AppDriver.LaunchAndLogIn("anna.berg", "anna-pass");
            AppDriver.Until(() => SendTimerRunning, "the 60 s send timer");
            // The first session is ended, so the second login shows whether the logging service
            // picks up the new user's tags.
            AppDriver.LogOut(shell);
            AppDriver.TypeCredentialsAndTapLogin("cara.diaz", "cara-pass");
            // This login goes through the login page, so the new AppShell is taken from the main
            // page rather than from LaunchAndLogIn.
            AppDriver.Until(() => Application.Current.MainPage is AppShell && SendTimerRunning, "AppShell and the send timer");
            shell = (AppShell)AppDriver.MainPage;
            SwitchToTheOtherTenant(shell);
            AppDriver.Until(() => SendTimerRunning, "the send timer");
            // Exactly one send from the current service shows that only one of its send timers is
            // running after another login and a tenant switch.
            Assert.Equal(1, SendsWhenEveryTimerFires());
            // A CreateNewChat event is logged directly and pushed out by sleeping. Its tags must
            // name the second user and that user's other tenant.
            Host.RunOnMainThread(() => PlatformChatApp.RalleroLoggingService.Log(RalleroEventType.CreateNewChat));
            Host.Sleep();
            AppDriver.Until(() => LogsSince(since, "CreateNewChat").Count == 1, "the CreateNewChat record at the collector");
            Assert.Equal(("Hillcrest Care", "cara.diaz", "3"), Tags(LogsSince(since, "CreateNewChat")[0]));
            Host.Resume();
            AppDriver.LogOut(shell);
        }
    }
}
