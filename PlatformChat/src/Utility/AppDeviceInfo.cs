/*
 * Exposes device details read from Xamarin.Essentials DeviceInfo, plus a per-installation
 * identifier that is generated once and then kept in Preferences.
 */
using Xamarin.Essentials;

namespace PlatformChat.Utility
{
    public static class AppDeviceInfo
    {
        private const string AppIdKey = "app_id";

        public static string AppID
        {
            get
            {
                var appId = Preferences.Get(AppIdKey, string.Empty);
                // A missing or blank stored value gets a new GUID, which is saved so that every
                // later read returns the same one until preferences are cleared.
                if (string.IsNullOrWhiteSpace(appId))
                {
                    appId = System.Guid.NewGuid().ToString();
                    Preferences.Set(AppIdKey, appId);
                }

                return appId;
            }
        }

        public static string Device => DeviceInfo.Model;

        public static string Manufacturer => DeviceInfo.Manufacturer;

        public static string DeviceName => DeviceInfo.Name;

        public static string Version => DeviceInfo.VersionString;

        public static DevicePlatform Platform => DeviceInfo.Platform;

        public static DeviceIdiom Idiom => DeviceInfo.Idiom;

        public static DeviceType DeviceType => DeviceInfo.DeviceType;

    }
}
