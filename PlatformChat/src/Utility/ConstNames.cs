/*
 * Holds compile-time string constants for the app: icon glyph strings and message names for view
 * models.
 */
namespace PlatformChat.Utility
{
    public static class FontAwesomeIcons
    {
        public const string CircledPersonIcon = "\uf2bd";
        public const string ReferralIcon = "\uf2bb";

        public const string CommentIcon = "\uf075";
        public const string UserPlusIcon = "\uf234";
        public const string CommentsIcon = "\uf086";
        public const string EditIcon = "\uf044";
        public const string BellIcon = "\uf0f3";
        public const string BellSlashIcon = "\uf1f6";
        public const string PaperPlaneIcon = "\uF1D8";
        public const string LogOutIcon = "\uF2F5";
        public const string CogIcon = "\uF013";
        public const string UnlockIcon = "\uf09c";
    }

    public static class ViewModelMessageNames
    {
        /// <summary>
        /// nameof makes each value equal its constant name, so CreateChat holds "CreateChat" and
        /// renaming a constant changes its string.
        /// </summary>
        public const string CreateChat = nameof(CreateChat);
        public const string SelectChat = nameof(SelectChat);
        public const string CreateChatMessage = nameof(CreateChatMessage);
        public const string SelectChatMessage = nameof(SelectChatMessage);
        public const string ChangeTenant = nameof(ChangeTenant);
        public const string SendRalleroEvent = nameof(SendRalleroEvent);
        /// <summary>
        /// This value is a literal that differs from the constant name, so renaming this constant
        /// leaves the string unchanged.
        /// </summary>
        public const string WebSocketConnectionError = "WSConnectError";
    }
}
