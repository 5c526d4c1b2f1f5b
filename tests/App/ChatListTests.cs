/*
 * Tests the app's chat lists, notification toggles and tab badges end to end. Each test creates
 * its own chats as cara.diaz over the service's HTTP API (Call, NewChat, Post), logs the app in,
 * and reaches app objects only through Host.RunOnMainThread. Until is used to wait for the app to
 * catch up with the service. Expected orders and counts come from Stands.Chat.Store, the service's
 * own data, so the assertions still hold however many chats the seed data and earlier tests have
 * added. Every test ends by logging out from a list page, through LogOut or the Back dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Input;
using AndroidHost;
using PlatformChat.Models.Chat;
using PlatformChat.Tests.Support;
using PlatformChat.Utility;
using PlatformChat.ViewModels;
using Xam.Shell.Badge;
using Xamarin.Forms;
using Xunit;
using static PlatformChat.Tests.Support.AppDriver;

namespace PlatformChat.Tests.App
{
    /// <summary>
    /// The chat lists (A3, A4), notification toggles (A9) and tab badges (A12), logged in as dan.evans in
    /// Hillcrest Care; cara.diaz acts over plain HTTP on chats made by each test, so the seed's chats stay as they are.
    /// </summary>
    public class ChatListTests
    {
        /// <summary>
        /// dan.evans's user id at the service: the one participant of every chat NewChat makes, and
        /// the user whose unread counts UnreadChats reads from the store.
        /// </summary>
        private const long Dan = 4;
        private static readonly HttpClient Http = new HttpClient();

        private static string Service => Environment.GetEnvironmentVariable("CHAT_SERVICE_URL");

        /// <summary>
        /// Sends the request synchronously and fails the test on any non-success status. A null
        /// token sends no Authorization header, as /login needs. An empty response body gives null;
        /// any other body is parsed as JSON.
        /// </summary>
        private static JsonNode Call(string token, HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Service + path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var response = Http.Send(request);
            response.EnsureSuccessStatusCode();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }

        /// <summary>A bearer token of the user in Hillcrest Care (tenant 2).</summary>
        private static string TokenOf(string user)
        {
            // The value is discarded; only the access matters, and it comes before the first
            // request to Service.
            _ = Stands.Chat;
            // The password is the part of the user name before the first dot plus "-pass", so
            // "cara.diaz" logs in with "cara-pass". The login token is then exchanged for one
            // switched to tenant 2.
            var token = (string)Call(null, HttpMethod.Post, "/login", new { username = user, password = user.Split('.')[0] + "-pass", applicationId = 2 })["token"];
            return (string)Call(token, HttpMethod.Get, "/api/authorization-service/auth/switchTenant/2")["token"];
        }

        /// <summary>
        /// cara.diaz logs in once per process, on the first NewChat or Post, and every later call
        /// reuses that token.
        /// </summary>
        private static readonly Lazy<string> Cara = new Lazy<string>(() => TokenOf("cara.diaz"));

        /// <summary>cara.diaz makes a chat with dan.evans, with a first message if given; returns its id.</summary>
        private static long NewChat(string firstMessage = null, string referralClient = null)
        {
            // Eight hex characters of a fresh Guid serve as the referral number and, as "REF-"
            // plus the number, the entity UID, so referral chats from different tests and runs
            // don't collide.
            var number = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Without referralClient this is a CONVERSATION chat; with one it is an ENTITY chat
            // for a referral whose client has that name, which is what the Referrals list shows.
            object body = referralClient == null
                ? new { chatType = "CONVERSATION", participants = new[] { new { userId = Dan } }, messages = Messages(firstMessage) }
                : new
                {
                    chatType = "ENTITY", entityUID = "REF-" + number, entityMeaning = "REFERRAL",
                    entity = new { referralId = 1, referralNumber = number, client = new { personName = referralClient } },
                    participants = new[] { new { userId = Dan } }, messages = Messages(firstMessage)
                };
            return (long)Call(Cara.Value, HttpMethod.Post, "/api/messaging-service/chats", body)["chatId"];
        }

        /// <summary>
        /// A null body gives an empty message list, so the chat starts with no message at all.
        /// </summary>
        private static object[] Messages(string body) => body == null ? new object[0] : new object[] { new { body } };

        private static void Post(long chatId, string body) =>
            Call(Cara.Value, HttpMethod.Post, $"/api/messaging-service/chats/{chatId}/messages", new { body });

        /// <summary>
        /// Six hex characters of a fresh Guid are appended, so that a text can be found again among
        /// the texts of other tests and runs.
        /// </summary>
        private static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        private static AppShell LogInAsDan() => LaunchAndLogIn("dan.evans", "dan-pass");

        /// <summary>
        /// xUnit builds a new instance for each test, so this is the host's error count when the
        /// test starts. Later checks skip the errors that earlier tests raised.
        /// </summary>
        private readonly int _errors = Host.Errors.Count;

        /// <summary>
        /// Backs out to the list as a user does (a chat page stops listening as it closes), checks nothing crashed on the
        /// main thread, then logs out (closing the socket) from the list: the apps of earlier tests still hear LOGOUT,
        /// and over a pushed page their handlers would race this one's.
        /// </summary>
        private void LogOut()
        {
            // Reads the page on the main thread and stops on either list page. Each pass presses
            // Back and waits for that page to leave before reading the next one.
            for (Page page; !((page = Host.RunOnMainThread(() => Shell.Current.CurrentPage)) is ChatsPage || page is ReferralChatsPage);)
            {
                Host.PressBack();
                Until(() => Shell.Current.CurrentPage != page, "leaving " + page.GetType().Name);
            }
            Assert.Empty(Host.Errors.Skip(_errors));
            // Logout is raised through the app's own event on the main thread. The login page
            // appearing shows that the app handled it.
            Host.RunOnMainThread(() => PlatformChat.App.AppEventService.SendAppLogOutEvent());
            Until(() => Application.Current.MainPage is LoginPage, "the login page");
        }

        /// <summary>
        /// Indexes the one TabBar's tabs: 0 is Chats and 1 is Referrals.
        /// </summary>
        private static Tab TabOf(AppShell shell, int index) => Host.RunOnMainThread(() => (Tab)shell.Items.OfType<TabBar>().Single().Items[index]);

        /// <summary>Shows the tab and waits for its list page; tab 0 is Chats, 1 Referrals.</summary>
        private static (ContentPage Page, ChatViewModel Model) ShowList(AppShell shell, int tab)
        {
            Host.RunOnMainThread(() => shell.CurrentItem.CurrentItem = TabOf(shell, tab));
            Until(() => shell.CurrentPage is ChatsPage || shell.CurrentPage is ReferralChatsPage, "the list page");
            var page = Host.RunOnMainThread(() => (ContentPage)shell.CurrentPage);
            // Both list pages are cast to ChatViewModel, so the chats and referrals lists share
            // one model type.
            return (page, Host.RunOnMainThread(() => (ChatViewModel)page.BindingContext));
        }

        private static Chat Listed(ChatViewModel model, long chatId) =>
            Host.RunOnMainThread(() => model.Chats.FirstOrDefault(chat => chat.ChatId == chatId));

        private static List<long> ListedIds(ChatViewModel model) =>
            Host.RunOnMainThread(() => model.Chats.Select(chat => chat.ChatId.Value).ToList());

        /// <summary>A row of the page's list template, bound to the chat.</summary>
        private static View RowView(ContentPage page, Chat chat) => Host.RunOnMainThread(() =>
        {
            // A fresh row is built from the list's ItemTemplate and bound to the chat. Its labels
            // therefore show exactly what the template's bindings make of that chat, whatever the
            // CollectionView has on screen.
            var row = (View)((CollectionView)page.FindByName("ChatView")).ItemTemplate.CreateContent();
            row.BindingContext = chat;
            return row;
        });

        /// <summary>The row's named labels as (Text, IsVisible).</summary>
        private static Func<string, (string Text, bool Visible)> Row(ContentPage page, Chat chat)
        {
            var view = RowView(page, chat);
            return name => Host.RunOnMainThread(() =>
            {
                // Single throws unless exactly one label carries that StyleId, so a renamed or
                // duplicated label fails the test.
                var label = Descendants(view).OfType<Label>().Single(l => l.StyleId == name);
                return (label.Text, label.IsVisible);
            });
        }

        /// <summary>
        /// Looks up a public command property by name through reflection; a page without it fails
        /// with a null reference.
        /// </summary>
        private static ICommand Command(ContentPage page, string name) =>
            (ICommand)page.GetType().GetProperty(name).GetValue(page);

        private static void Tap(ContentPage page, Chat chat) => Host.RunOnMainThread(() => Command(page, "ItemTappedCommand").Execute(chat));

        private static (string Text, bool Bold) Shown(Func<string, (string Text, bool Visible)> row, string name)
        {
            // Each field has a plain label "X" and a bold twin "UnreadX". For an unread chat,
            // "UnreadParticipantLabel" is visible, so this gives ("Cara Diaz", true).
            var (plain, bold) = (row(name), row("Unread" + name));
            Assert.True(plain.Visible != bold.Visible, name + ": exactly one of the plain and bold labels shows");
            return bold.Visible ? (bold.Text, true) : (plain.Text, false);
        }

        /// <summary>
        /// The order the service gives: the user's chats of that tenant and type, newest
        /// LatestActivity for that participant first. The loaded pages are compared with its
        /// prefixes.
        /// </summary>
        private static List<long> StoreOrder(long tenant, long user, string chatType) => Stands.Chat.Store.Chats
            .Where(c => c.TenantId == tenant && c.ChatType == chatType && c.Participant(user) != null)
            .OrderByDescending(c => c.LatestActivity(c.Participant(user))).Select(c => c.ChatId).ToList();

        /// <summary>
        /// Counts chats, not messages, in tenant 2 where Dan has anything unread. This is the
        /// figure the badges are expected to show.
        /// </summary>
        private static int UnreadChats(string chatType) => Stands.Chat.Store.Chats
            .Count(c => c.TenantId == 2 && c.ChatType == chatType && c.Participant(Dan)?.Unread > 0);

        /// <summary>
        /// Badge text that is not a number, such as null or empty, counts as 0.
        /// </summary>
        private static int BadgeCount(AppShell shell, int tab) =>
            int.TryParse(Host.RunOnMainThread(() => Badge.GetText(TabOf(shell, tab))), out var count) ? count : 0;

        [Fact]
        public void A3_ChatsShowTheNewestTwentyAsTheRowsBindThemAndTheNextPageOnLoadMore()
        {
            // 21 chats are one more than a page, so at least one more page exists after the first
            // 20.
            var texts = Enumerable.Range(0, 21).Select(i => Unique("page " + i)).ToList();
            var ids = texts.Select(text => NewChat(text)).ToList();
            // Only the newest chat is marked read, so the first row shows the plain labels and the
            // second the bold ones.
            Call(TokenOf("dan.evans"), HttpMethod.Put, $"/api/messaging-service/chats/{ids[20]}/notifications/markasread");
            var (page, model) = ShowList(LogInAsDan(), 0);
            Until(() => model.Chats.Count == 20, "the first page");
            // Chats were created oldest first, so the newest-first page is the reversed ids,
            // ids[20] down to ids[1].
            Assert.Equal(Enumerable.Reverse(ids).Take(20), ListedIds(model));
            Assert.True(model.MoreChatsAvailable);
            // The list view binds the model's own collection, so changes to Chats reach the rows
            // without any copying.
            Assert.Same(model.Chats, Host.RunOnMainThread(() => ((CollectionView)page.FindByName("ChatView")).ItemsSource));

            var read = Row(page, Listed(model, ids[20]));
            var sent = Stands.Chat.Store.Messages(ids[20]).Single().CreatedDateTime;
            Assert.Equal(("Cara Diaz", false), Shown(read, "ParticipantLabel"));
            Assert.Equal((texts[20], false), Shown(read, "RecentMessageLabel"));
            // ReceivedLabel has no bold twin; the true here is its visibility, not boldness.
            Assert.Equal((DateFormatter.ToTimeOrDateStringRelative(sent), true), read("ReceivedLabel"));
            var unread = Row(page, Listed(model, ids[19]));
            Assert.Equal(("Cara Diaz", true), Shown(unread, "ParticipantLabel"));
            Assert.Equal((texts[19], true), Shown(unread, "RecentMessageLabel"));

            Host.RunOnMainThread(() => model.LoadMoreChatsCommand.Execute(null));
            // After one load more the list should hold the service's first 40 of Dan's
            // conversations. With fewer than 40 in all it holds them all, and MoreChatsAvailable
            // turns false.
            var expected = StoreOrder(2, Dan, "CONVERSATION").Take(40).ToList();
            Until(() => model.Chats.Count == expected.Count, "the next page");
            Assert.Equal(expected, ListedIds(model));
            Assert.Equal(expected.Count == 40, model.MoreChatsAvailable);
            LogOut();
        }

        [Fact]
        public void A3_AMessageFromAnotherUserMovesItsChatToTheTopWithItsTextAndUnreadCount()
        {
            var dan = TokenOf("dan.evans");
            var older = NewChat(Unique("older"));
            var newer = NewChat(Unique("newer"));
            // Both chats start read, so a single new message gives a count of exactly one.
            foreach (var id in new[] { older, newer })
                Call(dan, HttpMethod.Put, $"/api/messaging-service/chats/{id}/notifications/markasread");
            var (page, model) = ShowList(LogInAsDan(), 0);
            Until(() => ListedIds(model).Take(2).SequenceEqual(new[] { newer, older }), "the two chats");
            Assert.False(Listed(model, older).HasNotifications);

            var text = Unique("live");
            // The mention tag is rendered as its inner text, so the row shows "Dan Evans "
            // followed by the text.
            Post(older, $"<at userId='{Dan}'>Dan Evans</at> {text}");
            Until(() => model.Chats[0].ChatId == older && model.Chats[0].NotificationCount == 1, "the chat on top with one unread");
            var row = Row(page, Listed(model, older));
            Assert.Equal(("Cara Diaz", true), Shown(row, "ParticipantLabel"));
            Assert.Equal(("Dan Evans " + text, true), Shown(row, "RecentMessageLabel"));
            Assert.Equal(newer, ListedIds(model)[1]);

            var own = Unique("own, from another device");
            // Dan's own message, sent by HTTP rather than through the app, still moves the chat to
            // the top but leaves its unread count at 0.
            Call(dan, HttpMethod.Post, $"/api/messaging-service/chats/{newer}/messages", new { body = own });
            Until(() => model.Chats[0].ChatId == newer && model.Chats[0].RecentMessageDisplayText == own, "the own message on top");
            Assert.Equal((0L, false), Host.RunOnMainThread(() => (model.Chats[0].NotificationCount, model.Chats[0].HasNotifications)));
            LogOut();
        }

        [Fact]
        public void A3_AMessageInAChatBeyondTheLoadedPageBringsItOnTopAndTheNextPageStillFollowsOn()
        {
            // ids[0] is the oldest of 21, so it falls outside the first page of 20.
            var ids = Enumerable.Range(0, 21).Select(i => NewChat(Unique("beyond " + i))).ToList();
            var (_, model) = ShowList(LogInAsDan(), 0);
            Until(() => model.Chats.Count == 20, "the first page");
            Assert.Null(Listed(model, ids[0]));

            // Two messages close together: both arrive while the main thread is busy, so the app fetches the chat for each.
            var (first, newest) = (Unique("from page two"), Unique("right after"));
            Host.RunOnMainThread(() => { Post(ids[0], first); Post(ids[0], newest); });
            // A count of 21 means the fetched chat was added once, not once per message.
            Until(() => model.Chats.Count == 21 && model.Chats[0].ChatId == ids[0], "the chat fetched on top");
            var chat = Listed(model, ids[0]);
            Until(() => chat.RecentMessageDisplayText == newest, "the newest message in its row", 5);
            // The count is 3: the chat's first message plus the two posts, all unread for Dan. 21
            // distinct entries again rules out a duplicate row.
            Assert.Equal((3L, true, 21), Host.RunOnMainThread(() => (chat.NotificationCount, chat.HasNotifications, model.Chats.Distinct().Count())));

            Host.RunOnMainThread(() => model.LoadMoreChatsCommand.Execute(null));
            // The list already holds 21, so the next page should bring it to the service's first
            // 41.
            var expected = StoreOrder(2, Dan, "CONVERSATION").Take(41).ToList();
            Until(() => model.Chats.Count == expected.Count, "the next page");
            Assert.Equal(expected, ListedIds(model));
            LogOut();
        }

        [Fact]
        public void A3_A4_A12_ANewChatFromAnotherUserGoesOnTopOfItsOwnListOnlyAndRaisesItsBadge()
        {
            var shell = LogInAsDan();
            // The Referrals list is shown first so that its model loads too, before switching back
            // to Chats.
            var referrals = ShowList(shell, 1).Model;
            var (page, chats) = ShowList(shell, 0);
            // Unread counts are taken from the store before the new chats exist, as the baseline
            // for both badges.
            var (conversationsUnread, referralsUnread) = (UnreadChats("CONVERSATION"), UnreadChats("ENTITY"));
            Until(() => chats.Chats.Count > 0 && referrals.Chats.Count > 0, "both lists");
            Until(() => BadgeCount(shell, 0) == conversationsUnread && BadgeCount(shell, 1) == referralsUnread, "the badges as the service counts");

            var conversation = NewChat(Unique("new conversation"));
            var referral = NewChat(Unique("new referral"), "Zoe Park");
            Until(() => ListedIds(chats)[0] == conversation && ListedIds(referrals)[0] == referral, "each chat on top of its list");
            // Each new chat must appear only in the list of its own type.
            Assert.Null(Listed(chats, referral));
            Assert.Null(Listed(referrals, conversation));
            Assert.Equal(("Cara Diaz", true), Shown(Row(page, Listed(chats, conversation)), "ParticipantLabel"));
            Until(() => BadgeCount(shell, 0) == conversationsUnread + 1 && BadgeCount(shell, 1) == referralsUnread + 1, "both badges to rise");
            LogOut();
        }

        [Fact]
        public void A3_ParticipantsAddedToAChatShowLiveInItsRow()
        {
            var chatId = NewChat(Unique("participants"));
            var (page, model) = ShowList(LogInAsDan(), 0);
            Until(() => Listed(model, chatId) != null, "the chat");
            Assert.Equal("Cara Diaz", Shown(Row(page, Listed(model, chatId)), "ParticipantLabel").Text);

            // ben.carter is not in Hillcrest Care, so no list of another test sees this chat.
            Call(Cara.Value, HttpMethod.Post, $"/api/messaging-service/chats/{chatId}/participants/list?includeHistory=NONE", new[] { new { userId = 2 } });
            // The row joins participant names with ", " in the order they joined.
            Until(() => Listed(model, chatId).ParticipantDisplayText == "Cara Diaz, Ben Carter", "the new participant");
            Assert.Equal(("Cara Diaz, Ben Carter", true), Shown(Row(page, Listed(model, chatId)), "ParticipantLabel"));
            LogOut();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void A3_A4_TheBackButtonOnAListAsksToLogOut(int tab)
        {
            var shell = LogInAsDan();
            ShowList(shell, tab);
            Host.PressBack();
            // Cancel must leave the same shell in place; only the second Back, answered "Log Out",
            // reaches the login page.
            AnswerDialog("Log Out", "Cancel");
            Assert.Same(shell, MainPage);
            Host.PressBack();
            AnswerDialog("Log Out", "Log Out");
            Until(() => Application.Current.MainPage is LoginPage, "the login page");
            // The test logs out through the dialog instead of LogOut, so it checks for main-thread
            // errors itself.
            Assert.Empty(Host.Errors.Skip(_errors));
        }

        [Fact]
        public void A4_ReferralsShowTheEntityChatsWithClientNameAndReferralNumber()
        {
            // anna.berg is user 1 in tenant 1, and her seeded referral chats are checked against
            // the service's order.
            var (page, model) = ShowList(LaunchAndLogIn("anna.berg", "anna-pass"), 1);
            var expected = StoreOrder(1, 1, "ENTITY");
            Until(() => ListedIds(model).SequenceEqual(expected), "anna's referral chats");
            foreach (var (uid, client, number) in new[] { ("REF-1001", "Maria Lopez", "1001"), ("REF-1002", "Omar Haddad", "1002") })
            {
                var chat = Host.RunOnMainThread(() => model.Chats.Single(c => c.EntityUid == uid));
                var row = Row(page, chat);
                // The bold and plain choice of both fields follows the chat's HasNotifications.
                Assert.Equal((client, chat.HasNotifications), Shown(row, "EntityPrimaryTitleLabel"));
                Assert.Equal(("Referral No. " + number, chat.HasNotifications), Shown(row, "ReferralNumberLabel"));
            }
            LogOut();
        }

        [Fact]
        public void A9_TheSwipeItemTogglesNotificationsAtTheServiceAndTheBellFollowsLive()
        {
            // With no message the chat has nothing unread, so only the notifications flag changes.
            var chatId = NewChat();
            var (page, model) = ShowList(LogInAsDan(), 0);
            Until(() => Listed(model, chatId) != null, "the chat");
            var chat = Listed(model, chatId);
            var row = RowView(page, chat);
            var swipeItem = Host.RunOnMainThread(() => (SwipeItem)Descendants(row).OfType<SwipeView>().Single().RightItems.Single());
            string Glyph() => Host.RunOnMainThread(() => ((FontImageSource)swipeItem.IconImageSource).Glyph);
            // With notifications on, the swipe item shows the slashed bell, the state a tap would
            // switch to.
            Assert.Equal(FontAwesomeIcons.BellSlashIcon, Glyph());

            // The toggle is exercised twice, first off and then on again, and each time the
            // service's participant flag must match.
            foreach (var on in new[] { false, true })
            {
                Host.RunOnMainThread(() => Command(page, "NotificationsTappedCommand").Execute(chat));
                Until(() => chat.Notifications == on, "the flag from the socket");
                Assert.Equal(on, Stands.Chat.Store.Chat(chatId).Participant(Dan).Notifications);
                // The glyph is the opposite of the current state: slashed while on, plain bell
                // while off.
                Assert.Equal(on ? FontAwesomeIcons.BellSlashIcon : FontAwesomeIcons.BellIcon, Glyph());
            }
            LogOut();
        }

        [Fact]
        public void A9_TheBellInTheChatHeaderTogglesNotificationsAndTheListFollows()
        {
            var chatId = NewChat();
            var shell = LogInAsDan();
            var (page, model) = ShowList(shell, 0);
            Until(() => Listed(model, chatId) != null, "the chat");
            var chat = Listed(model, chatId);
            Tap(page, chat);
            Until(() => shell.CurrentPage is ChatMessagesPage, "the chat page");
            var chatPage = Host.RunOnMainThread(() => (ChatMessagesPage)shell.CurrentPage);
            // The header holds both bell labels, and visibility picks which one shows.
            var bells = Host.RunOnMainThread(() => Descendants(Shell.GetTitleView(chatPage)).OfType<Label>()
                .Where(l => l.Text == FontAwesomeIcons.BellIcon || l.Text == FontAwesomeIcons.BellSlashIcon).ToList());
            string Bell() => Host.RunOnMainThread(() => bells.Single(l => l.IsVisible).Text);
            // Unlike the swipe item, the header bell shows the current state: the plain bell while
            // notifications are on.
            Assert.Equal(FontAwesomeIcons.BellIcon, Bell());

            foreach (var on in new[] { false, true })
            {
                Host.RunOnMainThread(() => chatPage.ToggleNotifications.Execute(null));
                // Both the open page's model and the list's chat object must follow each toggle.
                Until(() => ((ChatMessagesViewModel)chatPage.BindingContext).NotificationsOn == on && chat.Notifications == on, "the header and the list");
                Assert.Equal(on, Stands.Chat.Store.Chat(chatId).Participant(Dan).Notifications);
                Assert.Equal(on ? FontAwesomeIcons.BellIcon : FontAwesomeIcons.BellSlashIcon, Bell());
            }
            LogOut();
        }

        [Theory]
        [InlineData(0, "CONVERSATION")]
        [InlineData(1, "ENTITY")]
        public void A12_ATabBadgeRisesOnAMessageFromAnotherUserAndFallsOnReadingTheChat(int tab, string chatType)
        {
            // Tab 1 gets a referral chat for client Zoe Park and tab 0 a conversation. Neither has
            // a message, so neither starts unread.
            var chatId = NewChat(null, tab == 1 ? "Zoe Park" : null);
            var shell = LogInAsDan();
            var (page, model) = ShowList(shell, tab);
            Until(() => Listed(model, chatId) != null, "the chat");
            // Baselines for this tab and the other tab, taken once the chat is listed.
            var (before, other) = (UnreadChats(chatType), UnreadChats(tab == 0 ? "ENTITY" : "CONVERSATION"));
            Until(() => BadgeCount(shell, tab) == before && BadgeCount(shell, 1 - tab) == other, "the badges as the service counts");

            Post(chatId, Unique("badge"));
            Until(() => BadgeCount(shell, tab) == before + 1, "the badge to rise");
            Assert.Equal(other, BadgeCount(shell, 1 - tab));

            Tap(page, Listed(model, chatId));
            Until(() => BadgeCount(shell, tab) == before, "the badge to fall");
            // Opening the chat reads it at the service as well, not only in the app.
            Assert.Equal(0, Stands.Chat.Store.Unread(chatId, Dan));
            Assert.Equal(other, BadgeCount(shell, 1 - tab));
            LogOut();
        }

        [Fact]
        public void A12_AMessageInTheOpenChatLeavesTheBadgeDown()
        {
            // One chat is opened, and the other two stay closed to move the badge.
            var (chatId, closed) = (NewChat(), new[] { NewChat(), NewChat() });
            var shell = LogInAsDan();
            var (page, model) = ShowList(shell, 0);
            Until(() => closed.Append(chatId).All(id => Listed(model, id) != null), "the chats");
            var before = UnreadChats("CONVERSATION");
            Until(() => BadgeCount(shell, 0) == before, "the badge as the service counts");
            Tap(page, Listed(model, chatId));
            Until(() => shell.CurrentPage is ChatMessagesPage, "the chat page");

            Post(chatId, Unique("seen at once"));
            // The open chat's message is read at the service at once, so it must never add to the
            // badge.
            Until(() => Stands.Chat.Store.Unread(chatId, Dan) == 0, "the chat read at the service");
            // Events come in order and only counts loaded after both posts below hold both chats: once the badge shows
            // them, the open chat's message has been handled and the counts loaded before it was read are gone.
            foreach (var id in closed)
                Post(id, Unique("unseen"));
            Until(() => BadgeCount(shell, 0) == before + 2, "the two closed chats counted");
            // Exactly the two closed chats are counted, and the open chat's row shows no unread.
            Assert.Equal((before + 2, 0L), (BadgeCount(shell, 0), Host.RunOnMainThread(() => Listed(model, chatId).NotificationCount)));
            LogOut();
        }
    }
}
