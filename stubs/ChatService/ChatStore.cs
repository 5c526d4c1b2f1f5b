// Stand-in for the chat service's data: tenants, users, chats, messages and push devices, held in
// memory and loaded from seed.json. The JSON shapes follow the app's models (002 Models/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ChatService
{
    public record Tenant(long TenantId, string Name, string Mnemonic);

    public class UserRecord
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string Password { get; set; }
        public string Status { get; set; }
        public bool Admin { get; set; }
        public List<long> Tenants { get; set; } = new List<long>();
        public string PersonName => GivenName + " " + FamilyName;
    }

    public class ParticipantRecord
    {
        public long UserId { get; set; }
        public bool Notifications { get; set; } = true;
        public long Unread { get; set; }
        /// <summary>Messages older than this are hidden from the participant (added without history).</summary>
        public DateTime HistoryFrom { get; set; } = DateTime.MinValue;
        public DateTime Joined { get; set; }
    }

    public class MessageRecord
    {
        public long ChatMessageId { get; set; }
        public long ChatId { get; set; }
        public string Body { get; set; }
        public JsonNode Mentions { get; set; }
        public bool Edited { get; set; }
        public long UpdatedCount { get; set; }
        public long CreatedId { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }

    public class ChatRecord
    {
        public long ChatId { get; set; }
        public long TenantId { get; set; }
        public string ChatType { get; set; } = "CONVERSATION";
        public string EntityUid { get; set; }
        public string EntityMeaning { get; set; }
        public JsonNode Entity { get; set; }
        public long CreatedId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public List<ParticipantRecord> Participants { get; } = new List<ParticipantRecord>();
        public List<MessageRecord> Messages { get; } = new List<MessageRecord>();

        public ParticipantRecord Participant(long userId) => Participants.FirstOrDefault(p => p.UserId == userId);

        public IEnumerable<MessageRecord> VisibleTo(ParticipantRecord p) =>
            Messages.Where(m => p == null || m.CreatedDateTime >= p.HistoryFrom).OrderBy(m => m.CreatedDateTime).ThenBy(m => m.ChatMessageId);

        public DateTime LatestActivity(ParticipantRecord p) => VisibleTo(p).LastOrDefault()?.CreatedDateTime ?? CreatedDateTime;
    }

    public record DeviceRecord(long UserId, long TenantId, string DeliverySystem, string DeviceIdentifier, string Platform, string DeviceToken, string DeviceType);

    /// <summary>
    /// All state; every read and change runs under <see cref="Lock"/>. The snapshot properties copy
    /// under the lock, for tests to check.
    /// </summary>
    public class ChatStore
    {
        public readonly object Lock = new object();
        internal readonly List<Tenant> TenantList = new List<Tenant>();
        internal readonly List<UserRecord> UserList = new List<UserRecord>();
        internal readonly List<ChatRecord> ChatList = new List<ChatRecord>();
        internal readonly List<DeviceRecord> DeviceList = new List<DeviceRecord>();
        private long _nextChatId = 1;
        private long _nextMessageId = 1;

        public IReadOnlyList<UserRecord> Users { get { lock (Lock) return UserList.ToList(); } }
        public IReadOnlyList<ChatRecord> Chats { get { lock (Lock) return ChatList.ToList(); } }
        public IReadOnlyList<DeviceRecord> Devices { get { lock (Lock) return DeviceList.ToList(); } }

        public UserRecord User(string userName) { lock (Lock) return UserList.FirstOrDefault(u => u.UserName == userName); }
        public ChatRecord Chat(long chatId) { lock (Lock) return ChatList.FirstOrDefault(c => c.ChatId == chatId); }
        public IReadOnlyList<MessageRecord> Messages(long chatId) { lock (Lock) return Chat(chatId)?.Messages.ToList() ?? new List<MessageRecord>(); }
        public long Unread(long chatId, long userId) { lock (Lock) return Chat(chatId)?.Participant(userId)?.Unread ?? 0; }

        internal UserRecord UserById(long userId) => UserList.FirstOrDefault(u => u.UserId == userId);
        internal Tenant TenantById(long tenantId) => TenantList.FirstOrDefault(t => t.TenantId == tenantId);

        internal ChatRecord NewChat(long tenantId, long creatorId, DateTime now)
        {
            var chat = new ChatRecord { ChatId = _nextChatId++, TenantId = tenantId, CreatedId = creatorId, CreatedDateTime = now };
            ChatList.Add(chat);
            return chat;
        }

        internal MessageRecord NewMessage(ChatRecord chat, long authorId, string body, JsonNode mentions, DateTime now)
        {
            var message = new MessageRecord
            {
                ChatMessageId = _nextMessageId++, ChatId = chat.ChatId, Body = body, Mentions = mentions,
                CreatedId = authorId, CreatedDateTime = now
            };
            chat.Messages.Add(message);
            return message;
        }

        /// <summary>
        /// Seed: tenants; users with tenants (ids); chats with participants {userId, unread} and
        /// messages {author, minutesAgo, body}, times counted back from the load.
        /// </summary>
        public static ChatStore Load(string path)
        {
            var store = new ChatStore();
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            var seed = JsonNode.Parse(File.ReadAllText(path));
            store.TenantList.AddRange(seed["tenants"].Deserialize<List<Tenant>>(options));
            store.UserList.AddRange(seed["users"].Deserialize<List<UserRecord>>(options));
            var now = DateTime.UtcNow;
            foreach (var c in seed["chats"].AsArray())
            {
                var messages = c["messages"]?.AsArray() ?? new JsonArray();
                var created = now.AddMinutes(-(messages.Select(m => (double)m["minutesAgo"]).DefaultIfEmpty(0).Max() + 1));
                var chat = store.NewChat((long)c["tenantId"], (long)c["participants"][0]["userId"], created);
                chat.ChatType = (string)c["chatType"] ?? "CONVERSATION";
                chat.EntityUid = (string)c["entityUID"];
                chat.EntityMeaning = (string)c["entityMeaning"];
                chat.Entity = c["entity"]?.DeepClone();
                foreach (var p in c["participants"].AsArray())
                    chat.Participants.Add(new ParticipantRecord { UserId = (long)p["userId"], Unread = (long?)p["unread"] ?? 0, Joined = created });
                foreach (var m in messages)
                    store.NewMessage(chat, (long)m["author"], (string)m["body"], new JsonArray(), now.AddMinutes(-(double)m["minutesAgo"]));
            }
            return store;
        }
    }
}
