/*
 * Two event kinds with fixed numeric values 0 and 1.
 */
namespace PlatformChat.Models.Utility
{
    public enum RalleroEventType
    {
        CreateNewChat = 0,
        SendMessage = 1
    }
}
