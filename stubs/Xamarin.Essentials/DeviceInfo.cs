// Stand-in for Xamarin.Essentials DeviceInfo and VersionTracking: describes the stand-in device, a freshly installed app on an Android phone.
using System;

namespace Xamarin.Essentials
{
    public enum DeviceType
    {
        Physical,
        Virtual
    }

    public struct DevicePlatform
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => _name ?? string.Empty;
    }

    public struct DeviceIdiom
    {
        private readonly string _name;

        private DeviceIdiom(string name)
        {
            _name = name;
        }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString() => _name ?? string.Empty;
    }

    /// <summary>
    /// Unlike Xamarin.Essentials, which reads the real device, these values are fixed, and Model,
    /// Version and IsFirstLaunchEver are settable.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Model { get; set; } = "Stand-in Phone";

        public static string Manufacturer => "Stand-in";

        public static string Name => "Stand-in device";

        public static Version Version { get; set; } = new Version(11, 0);

        public static string VersionString => Version.ToString();

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;

        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    public static class VersionTracking
    {
        public static bool IsFirstLaunchEver { get; set; } = true;
    }
}
