/*
 * A chat as read from the service, also bound directly as a row of the chat list. Each setter with
 * a backing field raises change events for its own property and for the computed display texts
 * that read it, so bound rows refresh when new data arrives. HasNotifications is not read from
 * JSON; the deserialization hook derives it from NotificationCount. Entity keeps whatever
 * Newtonsoft makes of an object-typed value, a JToken for JSON objects, until a title converts it
 * to a referral.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlatformChat.Models.Base;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Utility;

namespace PlatformChat.Models.Chat
{
    /// <summary>
    /// Notifications and NotificationCount are the caller's own flag and unread count. Entity is
    /// the raw JSON of an ENTITY chat's entity (a referral). The display texts feed the list rows.
    /// </summary>
    public class Chat : PlatformBase, INotifyPropertyChanged
    {
        private IList<ChatParticipant> _participants;
        private ChatMessage _latestMessage;
        private bool _notifications;
        private long _notificationCount;
        private bool _hasNotifications;
        private object _entity;

        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("chatId")]
        public long? ChatId { get; set; }

        [JsonProperty("chatType")]
        public ChatType ChatType { get; set; }

        [JsonProperty("entityUID")]
        public string EntityUid { get; set; }

        [JsonProperty("entityMeaning")]
        public string EntityMeaning { get; set; }

        [JsonProperty("entity")]
        public object Entity
        {
            get => _entity;
            set
            {
                _entity = value;
                OnPropertyChanged(nameof(Entity), nameof(EntityPrimaryTitle), nameof(EntitySecondaryTitle));
            }
        }

        [JsonProperty("participants")]
        public IList<ChatParticipant> Participants
        {
            get => _participants;
            set
            {
                _participants = value;
                OnPropertyChanged(nameof(Participants), nameof(ParticipantDisplayText));
            }
        }

        [JsonProperty("messages")]
        public IList<ChatMessage> Messages { get; set; }

        [JsonProperty("latestMessage")]
        public ChatMessage LatestMessage
        {
            get => _latestMessage;
            set
            {
                _latestMessage = value;
                OnPropertyChanged(nameof(LatestMessage), nameof(RecentMessageDisplayText), nameof(DateReceivedDisplayText));
            }
        }

        [JsonProperty("notifications")]
        public bool Notifications
        {
            get => _notifications;
            set
            {
                _notifications = value;
                OnPropertyChanged(nameof(Notifications), nameof(NotificationIcon));
            }
        }

        [JsonProperty("notificationCount")]
        public long NotificationCount
        {
            get => _notificationCount;
            set
            {
                _notificationCount = value;
                OnPropertyChanged(nameof(NotificationCount));
            }
        }

        /// <summary>
        /// Only the deserialization hook and direct assignment change this; changing
        /// NotificationCount later leaves the flag as it was.
        /// </summary>
        [JsonIgnore]
        public bool HasNotifications
        {
            get => _hasNotifications;
            set
            {
                _hasNotifications = value;
                OnPropertyChanged(nameof(HasNotifications));
            }
        }

        /// <summary>
        /// The swipe action's glyph: a crossed bell turns notifications off, a bell turns them on.
        /// </summary>
        [JsonIgnore]
        public string NotificationIcon => Notifications ? FontAwesomeIcons.BellSlashIcon : FontAwesomeIcons.BellIcon;

        /// <summary>
        /// Comma-joined person names of every participant except the signed-in user; a null list
        /// gives an empty string. If the auth service or its user info is null, no one is excluded.
        /// A participant without a User adds an empty entry, e.g. "B, " for one named other and one
        /// unnamed.
        /// </summary>
        [JsonIgnore]
        public string ParticipantDisplayText => string.Join(", ", (Participants ?? new List<ChatParticipant>())
            .Where(participant => participant.UserId != App.AuthService?.UserInfo?.UserId)
            .Select(participant => participant.User?.PersonName));

        /// <summary>
        /// Removes each opening and closing at tag but keeps the text between, so "Hi &lt;at
        /// userId='4'&gt;team&lt;/at&gt;!" shows as "Hi team!"; no message or no body gives an
        /// empty string.
        /// </summary>
        [JsonIgnore]
        public string RecentMessageDisplayText => LatestMessage?.Body == null
            ? ""
            : Regex.Replace(LatestMessage.Body, @"</?at[^>]*>", "");

        /// <summary>
        /// Falls back to the chat's own creation time when there is no latest message or it carries
        /// no time.
        /// </summary>
        [JsonIgnore]
        public string DateReceivedDisplayText =>
            DateFormatter.ToTimeOrDateStringRelative(LatestMessage?.CreatedDateTime ?? CreatedDateTime);

        [JsonIgnore]
        public string EntityPrimaryTitle => ReferralEntity()?.Client?.PersonName;

        /// <summary>
        /// A missing referral or number still yields the bare prefix "Referral No. ", since
        /// concatenating null adds nothing.
        /// </summary>
        [JsonIgnore]
        public string EntitySecondaryTitle => "Referral No. " + ReferralEntity()?.ReferralNumber;

        public bool CalculateHasNotifications()
        {
            return NotificationCount > 0;
        }

        /// <summary>
        /// Matches participant user ids against the message's creator id; null when the list is
        /// null, no one matches, or the match has no User.
        /// </summary>
        public User.User AuthorOfMessage(ChatMessage message)
        {
            return Participants?.FirstOrDefault(participant => participant.UserId == message.CreatedId)?.User;
        }

        /// <summary>
        /// Converts anew on every call, so each title read builds a fresh Referral; an Entity that
        /// is null or not a JToken, such as an object assigned from code, gives null.
        /// </summary>
        private Referral.Referral ReferralEntity()
        {
            return (Entity as JToken)?.ToObject<Referral.Referral>();
        }

        /// <summary>
        /// Newtonsoft calls this once all JSON properties are set, so NotificationCount already
        /// holds its final value here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            HasNotifications = CalculateHasNotifications();
        }

        private void OnPropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
