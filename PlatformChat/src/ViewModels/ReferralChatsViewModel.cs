using PlatformChat.Models.Chat;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// The referral list of ReferralChatsPage: the user's entity chats about referrals, with the
    /// paging and live updates of the conversation list.
    /// </summary>
    public class ReferralChatsViewModel : ChatViewModel
    {
        private const string ReferralEntityMeaning = "REFERRAL";

        protected override Task<IList<Chat>> GetChats(long start)
        {
            return App.ChatService.GetEntityChatsForUser(App.AuthService.UserInfo.UserId, ReferralEntityMeaning, start, Limit);
        }

        protected override bool IsListed(Chat chat)
        {
            return chat.ChatType == ChatType.Entity && chat.EntityMeaning == ReferralEntityMeaning;
        }
    }
}
