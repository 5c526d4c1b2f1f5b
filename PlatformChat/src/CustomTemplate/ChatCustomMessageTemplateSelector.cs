/*
 * Chooses the message list's cell for each item by comparing the message author's user id with the
 * signed-in user's id.
 */
using PlatformChat.Models;
using Xamarin.Forms;

namespace PlatformChat.CustomTemplate
{
    /// <summary>
    /// Shows the current user's messages with OutgoingViewCell and all others with IncomingViewCell.
    /// </summary>
    public class ChatCustomMessageTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate _incomingTemplate = new DataTemplate(typeof(IncomingViewCell));
        private readonly DataTemplate _outgoingTemplate = new DataTemplate(typeof(OutgoingViewCell));

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // An item that is not a ChatViewMessage, or has no author, yields null here, so it
            // gets the incoming cell unless the signed-in id is itself null.
            return (item as ChatViewMessage)?.Author?.UserId == App.AuthService.UserInfo.UserId
                ? _outgoingTemplate
                : _incomingTemplate;
        }
    }
}
