/*
 * The explicit values 0 and 1 keep each push action's number fixed.
 */
namespace PlatformChat.Models.Push
{
    public enum PushNotificationAction
    {
        NewChatPushAction = 0,
        NewChatMessagePushAction = 1
    }
}
