/*
 * Fixed lookup keys for a username, a password and a biometrics flag.
 */
namespace PlatformChat.Models.Authorization
{
    public static class SecureStorageKey
    {
        public const string Username = "username";
        public const string UseBiometrics = "useBiometrics";
        public const string Password = "password";
    }
}
