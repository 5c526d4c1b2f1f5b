/*
 * String constants naming app events: resume, chat read and log out.
 */
namespace PlatformChat.Models
{
    public class AppEventType
    {
        public const string AppResume = "RESUME";
        public const string AppChatRead = "CHAT_READ";
        public const string AppLogOut = "LOGOUT";
    }
}
