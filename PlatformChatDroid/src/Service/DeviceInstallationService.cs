/*
 * Builds the Android device's push-notification registration record. GetDeviceInstallation first
 * checks the OS version against a fixed minimum, then packs the Android ID, the fixed "gcm"
 * platform tag, the externally set Token and the device model into a UserDevice. Token is shared
 * state assigned from outside, so the record carries whatever value it holds at call time.
 * GetNotificationsSupportError supplies the exception text when the version check fails.
 */
using Android.App;
using PlatformChat.Models.Push;
using PlatformChat.Service;
using System;
using Xamarin.Essentials;

namespace PlatformChat.Droid.Service
{
    public class DeviceInstallationService : IDeviceInstallationService
    {
        /// <summary>
        /// Compared against DeviceInfo.Version, so 2.2 is the lowest Android version accepted;
        /// anything below makes GetDeviceInstallation throw.
        /// </summary>
        static readonly Version MinimumPushNotificationsVersion = new Version(2, 2);

        static string DeviceModel()
        {
            return DeviceInfo.Model;
        }

        public string Token { get; set; }

        /// <summary>
        /// If notifications are supported by this running app.
        /// </summary>
        public bool NotificationsSupported => DeviceInfo.Version >= MinimumPushNotificationsVersion;

        public string GetDeviceId()
        {
            // Reads the secure AndroidId setting through the application context's content
            // resolver.
            return Android.Provider.Settings.Secure.GetString(
                Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
        }

        /// <summary>
        /// Returns the phone specific details based on their device.
        /// </summary>
        public UserDevice GetDeviceInstallation()
        {
            if (!NotificationsSupported)
            {
                throw new Exception(GetNotificationsSupportError());
            }
            // A blank token only produces a console message; the returned UserDevice still carries
            // that null or empty token.
            if (string.IsNullOrWhiteSpace(Token))
            {
                System.Console.WriteLine("Unable to resolve token for GCM");
            }
            return new UserDevice
            {
                DeviceIdentifier = GetDeviceId(),
                Platform = "gcm",
                DeviceToken = Token,
                DeviceType = DeviceModel()
            };
        }
        string GetNotificationsSupportError()
        {
            if (!NotificationsSupported)
            {
                // Example: on Android 2.1 this reports support on "Android 2.2 and above" and that
                // the device is running "2.1".
                return
                    $"Your Android version is outdated. Notifications are supported on Android {MinimumPushNotificationsVersion} and above. You are running {DeviceInfo.Version.Major}.{DeviceInfo.Version.Minor}.";
            }
            if (Token == null)
            {
                return
                    "This app can support notifications but you must enable this in your settings.";
            }

            return "An error occurred preventing the use of push notifications";
        }
    }
}
