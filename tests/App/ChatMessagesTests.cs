/*
 * Drives the app's chat pages the way a user would, touching Xamarin.Forms controls only through
 * Host.RunOnMainThread, while other users act through HTTP calls and a web socket to the chat
 * service. Assertions compare the view models against the service's in-memory store, read under
 * Stands.Chat.Store.Lock wherever participants or messages are enumerated. Each test logs in, then
 * opens or creates a chat through helpers that mimic taps, typing, scrolling and the Done button.
 * It then waits with Until for the expected state and ends with SignOut, which backs out, checks
 * for main-thread errors and logs out. Because the store keeps every chat the run creates,
 * FreshGroups and FreshGroupAndAddition derive participant sets that no conversation has yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using AndroidHost;
using PlatformChat.CustomTemplate;
using PlatformChat.Models;
using PlatformChat.Tests.Support;
using PlatformChat.ViewModels;
using Xamarin.Forms;
using Xunit;
using static PlatformChat.Tests.Support.AppDriver;
using User = PlatformChat.Models.User.User;
using ChatMessage = PlatformChat.Models.Chat.Message.ChatMessage;
using ChatWebSocketService = PlatformChat.Service.ChatWebSocketService;

namespace PlatformChat.Tests.App
{
    /// <summary>
    /// A5-A8: a chat opened from the list, messages sent with mentions, new chats and added participants, driven
    /// through the pages as a user would; other users act through the chat stand-in's REST API and socket.
    /// </summary>
    public class ChatMessagesTests
    {
        /// <summary>
        /// User id the tests treat as the logged-in "anna.berg", compared with CreatedId, author
        /// ids and participant lists.
        /// </summary>
        private const long Anna = 1;
        /// <summary>
        /// One client reused by every REST call; Send uses it synchronously.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>Anna's fellow users in tenant 1 (Ben, Cara, Dora, Lou, Eve).</summary>
        private static readonly long[] Others = { 2, 3, 5, 6, 7 };
        /// <summary>
        /// Snapshot of the host's error count taken when the test instance is built; xUnit builds
        /// one instance per test, so SignOut checks only errors raised during this test.
        /// </summary>
        private readonly int _errors = Host.Errors.Count;

        /// <summary>
        /// Chat 3 must hold at least 40 messages visible to user 1, since both the first page of 20
        /// and the second page of 20 are compared.
        /// </summary>
        [Fact]
        public void A5_AChatOpensOnItsNewestPageWithBoldMentionsIsMarkedReadAndLoadsOlderAtTheTop()
        {
            // User 3 posts a mention of user 1 before the app starts; the Guid keeps the body
            // unique across runs, and the returned JSON carries the new chatMessageId.
            var mention = Post("cara.diaz", 3, "<at userId='1'>Anna Berg</at> please see bed " + Guid.NewGuid());
            var page = Open(LaunchAndLogIn("anna.berg", "anna-pass"), 3);
            var model = Model(page);
            // Store ids oldest first, so the newest page is the last 20 of them.
            var all = VisibleIds(3, Anna);
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(20)), "the newest 20 messages");
            // Opening the chat has to clear its unread count at the service, not only on screen.
            Until(() => Stands.Chat.Store.Unread(3, Anna) == 0, "chat 3 read at the service");

            // Only the rendered message rows, incoming or outgoing, are collected; other
            // ContentViews on the page are ignored.
            var cells = Host.RunOnMainThread(() => Descendants(page).OfType<ContentView>()
                .Where(v => v is IncomingViewCell || v is OutgoingViewCell).ToList());
            // One row per message of the first page.
            Assert.Equal(20, cells.Count);
            // A row is outgoing exactly when its author is the logged-in user, and incoming
            // otherwise.
            Assert.All(cells, cell => Assert.Equal(Author(cell) == Anna, cell is OutgoingViewCell));
            Assert.Contains(cells, cell => cell is IncomingViewCell);
            // The mention markup renders as one bold span per word of the name with trailing
            // spaces, so "Anna Berg please ..." yields ("Anna ", Bold), ("Berg ", Bold), ("please
            // ", None).
            Assert.Equal(new[] { ("Anna ", FontAttributes.Bold), ("Berg ", FontAttributes.Bold), ("please ", FontAttributes.None) },
                Spans(page, (long)mention["chatMessageId"]).Take(3));

            // Reaching the top loads the next older page and puts it above the shown rows.
            ScrollToTop(page);
            // After one older page the list is the last 40 ids in order, the new 20 prepended.
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(40)), "older messages above");

            // An edit of the newest message, as the socket hands it on, replaces the bottom row.
            var edited = new ChatMessage { ChatMessageId = all[^1], ChatId = 3, CreatedId = 3, Body = "Edited " + Guid.NewGuid(), Edited = true, UpdatedCount = 1 };
            // The edit carries the id of the newest message and is published on MessagingCenter
            // under "update_chat_message" from a fresh ChatWebSocketService sender, which is what
            // the page subscribes to; it is sent on the main thread because the handler changes
            // bound rows.
            Host.RunOnMainThread(() => MessagingCenter.Send(new ChatWebSocketService(), "update_chat_message", edited));
            // Spans split the body word by word, so the first span of the bottom row becomes
            // "Edited ".
            Until(() => Host.RunOnMainThread(() => ((ChatViewMessage)model.Messages.Last()).Text.Spans[0].Text) == "Edited ", "the edit in the bottom row");
            // The edit replaces the row in place: the same 40 ids, nothing added or reordered.
            Assert.Equal(all.TakeLast(40), ShownIds(model));
            SignOut();
        }

        [Fact]
        public void A6_AMentionPickedFromTheSuggestionsIsSentSeenByTheOthersAndRepliesArriveLive()
        {
            // A unique tag that finds this message both in the store and among socket events.
            var tag = Guid.NewGuid().ToString("N");
            // User 3's socket is opened before the send so the chat_message event is not missed;
            // it is disposed when the test ends.
            using var cara = Socket("cara.diaz", 3);
            var page = Open(LaunchAndLogIn("anna.berg", "anna-pass"), 2);
            var model = Model(page);
            var editor = Find<Editor>(page).Single();

            // Typing "@" opens the suggestions, which hold chat 2's participants other than the
            // logged-in user, in the asserted order.
            Type(editor, "Hi @");
            Assert.Equal(new[] { "Ben Carter", "Cara Diaz" }, Host.RunOnMainThread(() => model.DisplayChatParticipants.Select(u => u.PersonName).ToArray()));
            // "Hi @di" narrows the suggestions to the one participant whose name matches, which
            // Single below relies on.
            Type(editor, "di");
            // A suggestion row is built from the list's ItemTemplate and bound to that
            // participant, giving a view whose gesture can be tapped as a shown row would be.
            var suggestion = Host.RunOnMainThread(() =>
            {
                var list = Descendants(page).OfType<CollectionView>().Single(v => v.ItemsSource == model.DisplayChatParticipants);
                var row = (View)list.ItemTemplate.CreateContent();
                row.BindingContext = model.DisplayChatParticipants.Single();
                // Parenting the row under the list places it in the list's element tree, as a
                // shown row would be.
                row.Parent = list;
                return row;
            });
            Assert.Equal("Cara Diaz", Host.RunOnMainThread(() => Descendants(suggestion).OfType<Label>().Last().Text));
            // Tapping the first view with a gesture picks the participant, which turns "@di" into
            // the mention.
            Tap(Host.RunOnMainThread(() => Descendants(suggestion).OfType<View>().First(v => v.GestureRecognizers.Count > 0)));
            Type(editor, "please call " + tag);
            Tap(SendButton(page));

            // The stored body the editor text must become: the mention markup with the picked
            // user's id and full name, then the rest of the typed text.
            var body = "Hi <at userId='3'>Cara Diaz</at> please call " + tag;
            Until(() => Stands.Chat.Store.Messages(2).Any(m => m.Body == body), "the message at the service");
            var sent = Stands.Chat.Store.Messages(2).Single(m => m.Body == body);
            // CreatedId is the sender, and the first mention entry names user 3 as its
            // chatParticipant with the mention flag set.
            Assert.Equal((Anna, 3L, true), (sent.CreatedId, (long)sent.Mentions[0]["chatParticipant"]["userId"], (bool)sent.Mentions[0]["mention"]));
            // The same body reaches user 3 over their own socket.
            Assert.Equal(body, (string)Receive(cara, "chat_message", tag)["body"]);
            // The sender's page shows the message only after the service echoes it back with its
            // id.
            Until(() => ShownIds(model).Contains(sent.ChatMessageId), "the sender's page showing the echo");
            // Span 0 is "Hi ", so the mention's first name is span 1, in bold.
            Assert.Equal(("Cara ", FontAttributes.Bold), Spans(page, sent.ChatMessageId)[1]);

            // User 2 replies over REST while the page is open.
            var reply = (long)Post("ben.carter", 2, "On it " + tag)["chatMessageId"];
            Until(() => ShownIds(model).Contains(reply), "Ben's reply live");
            // The reply becomes the bottom row, authored by user 2.
            Assert.Equal(2, Host.RunOnMainThread(() => ((ChatViewMessage)model.Messages.Last()).Author.UserId));
            // New messages arriving in the open chat must not leave it unread at the service.
            Until(() => Stands.Chat.Store.Unread(2, Anna) == 0, "the open chat kept read");
            SignOut();
        }

        [Fact]
        public void A6_ResumeReloadsTheNewestPageAndOlderMessagesLoadAgainAtTheTop()
        {
            var page = Open(LaunchAndLogIn("anna.berg", "anna-pass"), 3);
            var model = Model(page);
            var all = VisibleIds(3, Anna);
            // Waits only for a full first page before scrolling for the older one.
            Until(() => ShownIds(model).Length == 20, "the first page");
            ScrollToTop(page);
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(40)), "older messages above");

            // Sleep then Resume puts the app into the background and brings it back.
            Host.Sleep();
            Host.Resume();
            // After resuming, the older page loaded before is dropped and only the newest 20 show.
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(20)), "the newest page after resuming");
            // Scrolling to the top must load the older page again after the reload.
            ScrollToTop(page);
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(40)), "older messages above after resuming");
            SignOut();
        }

        [Fact]
        public void A6_MessagesMissedInTheBackgroundShowInOrderOnResumeAndOlderOnesStillLoad()
        {
            // A new conversation with a group that has none yet, so it starts with exactly its
            // kick-off message.
            var chatId = CreateChat(FreshGroups().First());
            var page = Open(LaunchAndLogIn("anna.berg", "anna-pass"), chatId);
            var model = Model(page);
            Until(() => ShownIds(model).Length == 1, "the kick-off message");

            Host.Sleep();
            // Posted as if the socket were down meanwhile: the app hears of them only on resuming.
            var newMessage = typeof(global::ChatService.ChatStore).GetMethod("NewMessage", BindingFlags.Instance | BindingFlags.NonPublic);
            // All 25 are added under the store lock with the chat record, author 2, body, empty
            // mentions and a timestamp i seconds apart, so their order is fixed.
            lock (Stands.Chat.Store.Lock)
                for (var i = 0; i < 25; i++)
                    newMessage.Invoke(Stands.Chat.Store, new object[] { Stands.Chat.Store.Chat(chatId), 2L, "Missed " + i, new JsonArray(), DateTime.UtcNow.AddSeconds(i) });
            Host.Resume();
            // Read after the additions: the kick-off plus 25, so 26 ids.
            var all = VisibleIds(chatId, Anna);
            // The newest 20 of the 26 show first, in timestamp order.
            Until(() => ShownIds(model).SequenceEqual(all.TakeLast(20)), "the newest page in order after resuming");
            ScrollToTop(page);
            // One older page brings in the remaining 6, so every id shows.
            Until(() => ShownIds(model).SequenceEqual(all), "the older messages above");
            SignOut();
        }

        [Fact]
        public void A7_ANewChatOfPickedUsersIsCreatedByItsFirstMessage()
        {
            // The first participant set with no conversation yet.
            var group = FreshGroups().First();
            var text = "Welcome " + Guid.NewGuid();
            // The first member's family name is changed under the store lock while the chat is
            // being started and restored in finally, so later tests see the store unchanged.
            var renamed = Stands.Chat.Store.Users.Single(u => u.UserId == group[0]);
            var familyName = renamed.FamilyName;
            lock (Stands.Chat.Store.Lock)
                renamed.FamilyName += " & Sons";
            // The expected title is the members' current PersonName values from the store, joined
            // by ", ".
            var title = string.Join(", ", group.Select(Name));
            var shell = LaunchAndLogIn("anna.berg", "anna-pass");
            ChatMessagesPage page;
            try
            {
                // Picks the group and taps Done, which opens a chat page with no chat behind it
                // yet.
                StartChat(shell, group);
                // Back on the picker and Done again: the same users, with the current user once.
                Host.PressBack();
                // Going back to the picker and tapping Done again must still yield the group plus
                // the current user once, not twice.
                Done(Shown<ChatCreationPage>(shell));
                page = Shown<ChatMessagesPage>(shell);
            }
            finally
            {
                lock (Stands.Chat.Store.Lock)
                    renamed.FamilyName = familyName;
            }
            var model = Model(page);
            // Participants being set marks the end of the look-up for an existing chat with these
            // users.
            Until(() => model.Participants != null, "the look-up for an existing chat");
            // No chat is selected yet, the title is built from the names, and there are no
            // messages.
            Assert.Equal((false, title, 0),
                Host.RunOnMainThread(() => (model.SelectedChat != null, model.Title, model.Messages.Count)));
            // Participants are compared as sorted ids: the group plus user 1.
            Assert.Equal(group.Append(Anna).OrderBy(id => id), Host.RunOnMainThread(() => model.Participants.Select(u => u.UserId).OrderBy(id => id).ToArray()));

            Type(Find<Editor>(page).Single(), text);
            Tap(SendButton(page));
            // The chat only gets an id once the first message is sent.
            Until(() => model.SelectedChat?.ChatId != null, "the new chat");
            var chat = Stands.Chat.Store.Chat(Host.RunOnMainThread(() => model.SelectedChat.ChatId.Value));
            // At the service the new chat holds exactly the group plus user 1.
            Assert.Equal(group.Append(Anna).OrderBy(id => id), Members(chat));
            // The first message is the chat's only message, with the typed text and the logged-in
            // author.
            var message = Assert.Single(Stands.Chat.Store.Messages(chat.ChatId));
            Assert.Equal((text, Anna), (message.Body, message.CreatedId));
            Until(() => ShownIds(model).SequenceEqual(new[] { message.ChatMessageId }), "the first message shown");
            Host.PressBack();
            // Backing out must show the list with the new chat in it.
            Until(() => shell.CurrentPage is ChatsPage list && ((ChatViewModel)list.BindingContext).Chats.Any(c => c.ChatId == chat.ChatId), "the list with the new chat");
            SignOut();
        }

        [Fact]
        public void A6_A7_AMessageTheServiceDoesNotTakeGoesBackIntoTheEditor()
        {
            var page = StartChat(LaunchAndLogIn("anna.berg", "anna-pass"), FreshGroups().First());
            var model = Model(page);
            Until(() => model.Participants != null, "the look-up for an existing chat");
            var editor = Find<Editor>(page).Single();
            // The services' non-public URL fields, read and written through reflection on the
            // app's own service instances.
            var url = typeof(global::PlatformChat.Service.ChatService).GetField("ChatServiceUrl", BindingFlags.Instance | BindingFlags.NonPublic);
            var messageUrl = typeof(global::PlatformChat.Service.ChatMessageService).GetField("ChatServiceUrl", BindingFlags.Instance | BindingFlags.NonPublic);
            var chats = global::PlatformChat.App.ChatService;
            var messages = global::PlatformChat.App.ChatMessageService;

            // Points one service's URL field at another address so its request fails, sends, and
            // waits for the text to come back into the editor with the send glyph back in the
            // AppIconColor resource colour. The live URL is restored in finally even when the wait
            // times out, then the editor is cleared.
            void SendUnreachable(object service, FieldInfo field, string text)
            {
                var live = (string)field.GetValue(service);
                field.SetValue(service, "http://127.0.0.1:9/chats");
                try
                {
                    Type(editor, text);
                    Tap(SendButton(page));
                    Until(() => editor.Text == text && SendButton(page).TextColor == (Color)Application.Current.Resources["AppIconColor"], "the text back in the editor");
                }
                finally
                {
                    field.SetValue(service, live);
                }
                Host.RunOnMainThread(() => editor.Text = "");
            }

            // With no chat yet, the first send goes through the chat service, so breaking that URL
            // makes chat creation fail.
            SendUnreachable(chats, url, "First " + Guid.NewGuid());
            // A working send creates the chat with this message.
            Type(editor, "Hello " + Guid.NewGuid());
            Tap(SendButton(page));
            Until(() => model.SelectedChat?.ChatId != null, "the new chat");
            var second = "Second " + Guid.NewGuid();
            // With a chat in place, the send goes through the message service instead, so that URL
            // is the one broken.
            SendUnreachable(messages, messageUrl, second);
            // Only the message that went through is stored.
            Assert.Single(Stands.Chat.Store.Messages(Host.RunOnMainThread(() => model.SelectedChat.ChatId.Value)));
            SignOut();
        }

        [Fact]
        public void A7_AMessageInAnotherChatLeavesTheUnsavedChatAlone()
        {
            var shell = LaunchAndLogIn("anna.berg", "anna-pass");
            var model = Model(StartChat(shell, FreshGroups().First()));
            // Another user posts into chat 1 while the unsaved chat page is open.
            var elsewhere = (long)Post("ben.carter", 1, "Meanwhile " + Guid.NewGuid())["chatMessageId"];
            // Waiting for the list to show that message ensures the app has processed it before
            // the check.
            Until(() => ChatList(shell).Chats.Any(c => c.LatestMessage?.ChatMessageId == elsewhere), "the list showing Ben's message");
            // The unsaved chat still has no selected chat and no messages, so the message was not
            // attached to it.
            Assert.Equal((false, 0), Host.RunOnMainThread(() => (model.SelectedChat != null, model.Messages.Count)));
            SignOut();
        }

        [Fact]
        public void A7_PickingTheUsersOfAnExistingChatOpensIt()
        {
            // The conversation whose only members are users 1 and 3; First throws if the store has
            // none.
            var existing = Stands.Chat.Store.Chats.First(c => c.TenantId == 1 && c.ChatType == "CONVERSATION" && Members(c).SequenceEqual(new[] { Anna, 3L }));
            var page = StartChat(LaunchAndLogIn("anna.berg", "anna-pass"), new[] { 3L });
            var model = Model(page);
            // Picking the same users resolves to that chat instead of a new one.
            Until(() => model.SelectedChat?.ChatId == existing.ChatId, "the existing chat");
            Until(() => ShownIds(model).SequenceEqual(VisibleIds(existing.ChatId, Anna).TakeLast(20)), "its newest messages");
            SignOut();
        }

        [Theory]
        [InlineData("Include conversation history", 1)]
        [InlineData("Don't include conversation history", 0)]
        public void A8_PickedUsersJoinTheChatWithOrWithoutItsHistory(string option, int seen)
        {
            // A fresh group and a user whose addition makes another fresh group, so adding cannot
            // land on an existing chat.
            var (group, added) = FreshGroupAndAddition();
            var chatId = CreateChat(group);
            var shell = LaunchAndLogIn("anna.berg", "anna-pass");
            var page = Open(shell, chatId);
            // The current members are passed so the picker can be checked not to offer them.
            AddParticipants(shell, page, added, option, group.Append(Anna));
            // Members at the service become the group, user 1 and the added user, sorted.
            Until(() => Members(Stands.Chat.Store.Chat(chatId)).SequenceEqual(group.Append(Anna).Append(added).OrderBy(id => id)), "the user added at the service");
            Until(() => shell.CurrentPage == page, "back on the chat");
            Until(() => Model(page).Participants.Any(u => u.UserId == added), "the participants updated live");
            // The added user lists the chat's messages with their own token: including history
            // shows the kick-off message, excluding it shows none.
            Assert.Equal(seen, Call(UserName(added), HttpMethod.Get, $"/{chatId}/messages").AsArray().Count);
            SignOut();
        }

        [Fact]
        public void A8_AddingUsersThatMakeAnExistingGroupOpensThatChat()
        {
            var (group, added) = FreshGroupAndAddition();
            var chatId = CreateChat(group);
            // A chat already holding the group plus the added user, so adding that user matches
            // it.
            var existingId = CreateChat(group.Append(added).ToArray());
            var shell = LaunchAndLogIn("anna.berg", "anna-pass");
            var page = Open(shell, chatId);
            // A null option leaves the history choice at its default.
            AddParticipants(shell, page, added, null, group.Append(Anna));
            // A different chat page opens rather than the same one updating.
            Until(() => shell.CurrentPage is ChatMessagesPage shown && shown != page, "the existing chat's page");
            Assert.Equal(existingId, Host.RunOnMainThread(() => ((ChatMessagesViewModel)shell.CurrentPage.BindingContext).SelectedChat.ChatId));
            // The chat the user was in keeps its members.
            Assert.Equal(group.Append(Anna).OrderBy(id => id), Members(Stands.Chat.Store.Chat(chatId)));
            SignOut();
        }

        [Fact]
        public void A8_UsersAddedToAnotherChatLeaveTheOpenChatAlone()
        {
            var chatId = CreateChat(FreshGroups().First());
            var other = FreshGroups().First();
            var otherId = CreateChat(other);
            var shell = LaunchAndLogIn("anna.berg", "anna-pass");
            var model = Model(Open(shell, chatId));
            // The open chat's title and participant ids, captured before another chat changes.
            var shown = Host.RunOnMainThread(() => (model.Title, string.Join(", ", model.Participants.Select(u => u.UserId))));
            // The first of the other users not already in the second chat.
            var added = Others.Except(other).First();
            // The user is added to the other chat over REST, without history.
            Call("anna.berg", HttpMethod.Post, $"/{otherId}/participants/list?includeHistory=NONE", new[] { new { userId = added } });
            // Waiting for the list to hear of the change ensures the app has processed it.
            Until(() => ChatList(shell).Chats.Any(c => c.ChatId == otherId && c.Participants.Any(p => p.UserId == added)), "the list hearing of the added user");
            // The open chat's title and participants are unchanged.
            Assert.Equal(shown, Host.RunOnMainThread(() => (model.Title, string.Join(", ", model.Participants.Select(u => u.UserId)))));
            SignOut();
        }

        /// <summary>The conversation list under the pages pushed over it.</summary>
        private static ChatViewModel ChatList(Shell shell) =>
            Host.RunOnMainThread(() => (ChatViewModel)((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).Page.BindingContext);

        /// <summary>
        /// Waits until the shell shows a page of type T, then returns it; the type name labels the
        /// wait.
        /// </summary>
        private static T Shown<T>(Shell shell) where T : Page
        {
            Until(() => shell.CurrentPage is T, typeof(T).Name);
            return Host.RunOnMainThread(() => (T)shell.CurrentPage);
        }

        /// <summary>Taps the chat in the conversation list.</summary>
        private static ChatMessagesPage Open(Shell shell, long chatId)
        {
            // Waits for the list to hold the chat, then runs the list's tap command with that
            // chat's item, as tapping its row does.
            Until(() => shell.CurrentPage is ChatsPage list && ((ChatViewModel)list.BindingContext).Chats.Any(c => c.ChatId == chatId), "chat " + chatId + " listed");
            Host.RunOnMainThread(() =>
            {
                var list = (ChatsPage)shell.CurrentPage;
                list.ItemTappedCommand.Execute(((ChatViewModel)list.BindingContext).Chats.Single(c => c.ChatId == chatId));
            });
            return Shown<ChatMessagesPage>(shell);
        }

        /// <summary>The list's add button, the users picked by name, Done.</summary>
        private static ChatMessagesPage StartChat(Shell shell, IEnumerable<long> users)
        {
            var list = Shown<ChatsPage>(shell);
            // The list page has exactly one toolbar item, the add button; Single throws otherwise.
            Host.RunOnMainThread(() => ((IMenuItemController)list.ToolbarItems.Single()).Activate());
            var creation = Shown<ChatCreationPage>(shell);
            // Picking starts only after the creation model has loaded the current user.
            Until(() => ((ChatCreationViewModel)creation.BindingContext).CurrentUser != null, "the current user");
            var combo = Find<CustomComboBox>(creation).Single();
            foreach (var user in users)
                Pick(combo, Name(user));
            Done(creation);
            return Shown<ChatMessagesPage>(shell);
        }

        /// <summary>The chat page's add-participants button, the user and history option picked, Done.</summary>
        private static void AddParticipants(Shell shell, ChatMessagesPage page, long user, string option, IEnumerable<long> members)
        {
            // The title view's tappable StackLayout whose label shows the add-participants glyph.
            Tap(Host.RunOnMainThread(() => Descendants(Shell.GetTitleView(page)).OfType<StackLayout>()
                .Single(s => s.GestureRecognizers.Count > 0 && s.Children.OfType<Label>().Any(l => l.Text == "\uF234"))));
            var insert = Shown<ChatParticipantsInsertPage>(shell);
            var combos = Find<CustomComboBox>(insert);
            // Waits for the users offered, then checks that none of the current members are among
            // them.
            Until(() => combos[0].FilteredItems.Count > 0, "the users offered");
            Assert.DoesNotContain(Host.RunOnMainThread(() => combos[0].FilteredItems.Cast<User>().Select(u => u.UserId).ToList()), members.Contains);
            Pick(combos[0], Name(user));
            // The second combo holds the history options, picked by their display text.
            if (option != null)
                Host.RunOnMainThread(() => combos[1].SelectItem(combos[1].FilteredItems.Cast<GenericEnum>().Single(o => o.Display == option)));
            Done(insert);
        }

        private static void Pick(CustomComboBox combo, string name)
        {
            // Only the first word of the name is typed, and it must match exactly one offered
            // item, which is then selected.
            Host.RunOnMainThread(() => combo.Text = name.Split(' ')[0]);
            Until(() => combo.FilteredItems.Count == 1, name + " offered");
            Host.RunOnMainThread(() => combo.SelectItem(combo.FilteredItems.Single()));
        }

        private static void Done(Page page)
        {
            // Done must be enabled before its click is sent; a disabled button fails the test
            // instead of being clicked.
            var done = Host.RunOnMainThread(() => Descendants(Shell.GetTitleView(page)).OfType<Button>().Single(b => b.Text == "Done"));
            Assert.True(Host.RunOnMainThread(() => done.IsEnabled));
            Host.RunOnMainThread(() => ((IButtonController)done).SendClicked());
        }

        private static void Type(Editor editor, string text)
        {
            // One main-thread call per character, so text-change handlers see each keystroke, such
            // as the "@" that opens suggestions.
            foreach (var c in text)
                Host.RunOnMainThread(() => editor.Text += c);
        }

        /// <summary>
        /// The view must carry exactly one tap gesture, which is fired with the view as sender.
        /// </summary>
        private static void Tap(View view) => Host.RunOnMainThread(() => view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view));

        /// <summary>
        /// The send control is the label showing the send glyph.
        /// </summary>
        private static Label SendButton(Page page) => Host.RunOnMainThread(() => Descendants(page).OfType<Label>().Single(l => l.Text == "\uF1D8"));

        /// <summary>As the scroll view reports a scroll that ends at the top.</summary>
        private static void ScrollToTop(Page page)
        {
            // Reports 100 then 0, so the view sees a scroll that moves up and ends at the top.
            var scroll = (IScrollViewController)Find<CustomScrollView>(page).Single();
            Host.RunOnMainThread(() => scroll.SetScrolledPosition(0, 100));
            Host.RunOnMainThread(() => scroll.SetScrolledPosition(0, 0));
        }

        private static ChatMessagesViewModel Model(ChatMessagesPage page) => Host.RunOnMainThread(() => (ChatMessagesViewModel)page.BindingContext);

        /// <summary>
        /// Rows without an id yet count as 0.
        /// </summary>
        private static long[] ShownIds(ChatMessagesViewModel model) =>
            Host.RunOnMainThread(() => model.Messages.Cast<ChatViewMessage>().Select(m => m.ChatMessageId ?? 0).ToArray());

        private static long Author(ContentView cell) => Host.RunOnMainThread(() => ((ChatViewMessage)cell.BindingContext).Author.UserId);

        /// <summary>The shown message's text, span by span.</summary>
        private static List<(string, FontAttributes)> Spans(Page page, long messageId) => Host.RunOnMainThread(() =>
        {
            // The row is found by its bound message id; the message text is its one label with
            // formatted text.
            var cell = Descendants(page).OfType<ContentView>().First(v => (v is IncomingViewCell || v is OutgoingViewCell)
                && (v.BindingContext as ChatViewMessage)?.ChatMessageId == messageId);
            return Descendants(cell).OfType<Label>().Single(l => l.FormattedText != null).FormattedText.Spans.Select(s => (s.Text, s.FontAttributes)).ToList();
        });

        /// <summary>
        /// Backs out to the list as a user does (a chat page stops listening as it closes), checks nothing failed on the
        /// main thread meanwhile, and logs out as the lists' back button does, closing the session's socket.
        /// </summary>
        private void SignOut()
        {
            // Presses back until the list shows, waiting each time for the page to change, so chat
            // pages close as a user would close them.
            var shell = Host.RunOnMainThread(() => Shell.Current);
            for (Page page; !((page = Host.RunOnMainThread(() => shell.CurrentPage)) is ChatsPage);)
            {
                Host.PressBack();
                Until(() => shell.CurrentPage != page, "leaving " + page.GetType().Name);
            }
            // Any main-thread error recorded since this test began fails it here.
            Assert.Empty(Host.Errors.Skip(_errors));
            // The log-out event is raised as the list's back button raises it, then the wait is
            // for the login page.
            Host.RunOnMainThread(() => global::PlatformChat.App.AppEventService.SendAppLogOutEvent());
            Until(() => Application.Current.MainPage is LoginPage, "the login page");
        }

        private static string ChatUrl()
        {
            // Stands.Chat is read before the environment variable so whatever it sets up happens
            // first; the discard keeps the read.
            _ = Stands.Chat;
            return Environment.GetEnvironmentVariable("CHAT_SERVICE_URL");
        }

        private static string Name(long userId) => Stands.Chat.Store.Users.Single(u => u.UserId == userId).PersonName;

        private static string UserName(long userId) => Stands.Chat.Store.Users.Single(u => u.UserId == userId).UserName;

        private static long[] Members(global::ChatService.ChatRecord chat)
        {
            // The participant list is read under the store lock; ids are sorted so they compare
            // with sorted expected sets.
            lock (Stands.Chat.Store.Lock)
                return chat.Participants.Select(p => p.UserId).OrderBy(id => id).ToArray();
        }

        /// <summary>The chat's message ids as the user sees them, oldest first.</summary>
        private static long[] VisibleIds(long chatId, long userId)
        {
            // Read under the lock: the messages the chat's VisibleTo returns for the user's
            // participant record, as ids.
            lock (Stands.Chat.Store.Lock)
            {
                var chat = Stands.Chat.Store.Chat(chatId);
                return chat.VisibleTo(chat.Participant(userId)).Select(m => m.ChatMessageId).ToArray();
            }
        }

        /// <summary>Groups of Anna's fellow users that, with her, no tenant 1 conversation has yet (the stand-in serves the whole run).</summary>
        private static IEnumerable<long[]> FreshGroups() => Enumerable.Range(1, (1 << Others.Length) - 1)
            .Select(mask => Others.Where((_, i) => (mask >> i & 1) == 1).ToArray())
            .Where(group => !Stands.Chat.Store.Chats.Any(c => c.TenantId == 1 && c.ChatType == "CONVERSATION" && Members(c).SequenceEqual(group.Append(Anna).OrderBy(id => id))));

        /// <summary>
        /// Snapshots FreshGroups, then pairs each group with every other user whose addition is
        /// also a fresh group; Others is ascending and masks keep that order, so mask 5 (binary
        /// 00101) gives {2, 5}, and adding 3 compares sorted {2, 3, 5}. First throws if no pair
        /// exists.
        /// </summary>
        private static (long[] Group, long Added) FreshGroupAndAddition() =>
            (from g in FreshGroups().ToList() from added in Others.Except(g) where FreshGroups().Any(f => f.SequenceEqual(g.Append(added).OrderBy(id => id))) select (g, added)).First();

        /// <summary>Anna creates a conversation with the group through the service, with one message.</summary>
        private static long CreateChat(long[] group) => (long)Call("anna.berg", HttpMethod.Post, "", new
        {
            participants = group.Select(userId => new { userId }),
            messages = new[] { new { body = "Kick-off " + Guid.NewGuid() } }
        })["chatId"];

        /// <summary>
        /// Posts a message body into the chat as the named user and returns the created message's
        /// JSON.
        /// </summary>
        private static JsonNode Post(string userName, long chatId, string body) => Call(userName, HttpMethod.Post, $"/{chatId}/messages", new { body });

        /// <summary>
        /// Logs in for a fresh token on every call; the password is the name's first part plus
        /// "-pass", so "cara.diaz" uses "cara-pass".
        /// </summary>
        private static string Token(string userName) =>
            (string)Send(new HttpRequestMessage(HttpMethod.Post, ChatUrl() + "/login")
            {
                Content = JsonContent.Create(new { username = userName, password = userName.Split('.')[0] + "-pass", applicationId = 2 })
            })["token"];

        /// <summary>
        /// The path is appended to the chats base URL, empty for the collection itself; with no
        /// body the request carries no content.
        /// </summary>
        private static JsonNode Call(string userName, HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, ChatUrl() + "/api/messaging-service/chats" + path)
            {
                Content = body == null ? null : JsonContent.Create(body)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token(userName));
            return Send(request);
        }

        /// <summary>
        /// Disposes request and response, throws on a non-success status, and parses the response
        /// body as JSON.
        /// </summary>
        private static JsonNode Send(HttpRequestMessage request)
        {
            using (request)
            using (var response = Http.Send(request))
                return JsonNode.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStream());
        }

        /// <summary>The user's own chat socket, as the app opens it.</summary>
        private static ClientWebSocket Socket(string userName, long userId)
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + Token(userName));
            socket.ConnectAsync(new Uri("ws" + ChatUrl().Substring(4) + $"/mobile-chat/chats/2.1.chat.user.{userId}"), CancellationToken.None).Wait();
            return socket;
        }

        /// <summary>The next event of the type whose model holds the text.</summary>
        private static JsonNode Receive(ClientWebSocket socket, string type, string text)
        {
            // One 15-second limit covers every receive, so a wait for an event that never comes
            // fails via the cancelled task.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var buffer = new byte[1 << 16];
            while (true)
            {
                // Each receive is parsed as one JSON envelope whose "message" field is the model
                // serialized as a string.
                var received = socket.ReceiveAsync(buffer, timeout.Token).Result;
                var envelope = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
                var model = (string)envelope["message"];
                // Events of other types, or whose model lacks the text, are skipped.
                if ((string)envelope["type"] == type && model.Contains(text))
                    return JsonNode.Parse(model);
            }
        }
    }
}
