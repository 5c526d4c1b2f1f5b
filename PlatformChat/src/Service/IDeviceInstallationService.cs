/*
 * Device push contract: a settable token, a support flag, a device id and a UserDevice
 * installation record.
 */
using PlatformChat.Models.Push;

namespace PlatformChat.Service
{
    public interface IDeviceInstallationService
    {
        string Token { get; set; }

        bool NotificationsSupported { get; }

        string GetDeviceId();
        
        UserDevice GetDeviceInstallation();
    }
}
