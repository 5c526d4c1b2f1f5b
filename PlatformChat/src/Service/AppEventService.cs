using PlatformChat.Models.Chat.Notification;
using PlatformChat.Models;
using Xamarin.Forms;

namespace PlatformChat.Service
{
    /// <summary>
    /// App events include only Application-wide event and are mainly for screens to notify any changes taken on objects they own.
    /// For example, a screen that maintains a list of chat notifications to indicator chat unread status, in certain situation it need
    /// to notify this app level event in the beginning of the app life cycle or on the resume of the app from background mode. 
    /// </summary>
    public class AppEventService
    {
        /// <summary>
        /// Notify when a user opens a chat, so that owner can mark the chat as read and update accordingly
        /// </summary>
        /// <param name="chatNotification"></param>
        public void SendChatReadEvent(ChatNotification chatNotification)
        {
            // Subscribers must register with AppEventService as the sender type, the "CHAT_READ"
            // key and a ChatNotification argument, or they will not receive this message.
            MessagingCenter.Send(this, AppEventType.AppChatRead, chatNotification);
        }

        /// <summary>
        /// Notify when the app moves from background to the active state.
        /// </summary>
        public void SendAppResumeEvent()
        {
            // Sent with no argument, so subscribers must register for "RESUME" without a payload
            // type.
            MessagingCenter.Send(this, AppEventType.AppResume);
        }

        /// <summary>
        /// Notify when the user logs out of the application
        /// </summary>
        public void SendAppLogOutEvent()
        {
            // Sent with no argument; subscribers register for "LOGOUT" without a payload type.
            MessagingCenter.Send(this, AppEventType.AppLogOut);
        }
    }
}
