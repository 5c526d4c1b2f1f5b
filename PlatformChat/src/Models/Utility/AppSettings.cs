using Netsmart.Essentials.Enumerations;
using IAppSettings = Netsmart.Essentials.Xam.Extended.Interfaces.IAppSettings;

namespace PlatformChat.Models.Utility
{
    /// <summary>
    /// Logger settings passed to the AppLogger base class. AppMode is also sent as a tag on each
    /// Rallero entry.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        public AppMode AppMode { get; set; }
        public bool UseAppCenterLogger { get; set; }
        public bool UseConsoleLogger { get; set; }
        public bool UseNetsmartLogger { get; set; }
    }
}
