using System;
using Android.App;
using Android.Runtime;
using PlatformChat.Droid.Service;
using PlatformChat.Service;

namespace PlatformChat.Droid
{
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Runs once per process, before its first activity, receiver or service, so every launch and the push
        /// intent service share one set of platform services (and the push token they hold).
        /// </summary>
        public override void OnCreate()
        {
            base.OnCreate();
            ServiceContainer.Register<IDeviceInstallationService>(() => new DeviceInstallationService());
            ServiceContainer.Register<INotificationRegistrationService>(() => new NotificationRegistrationService());
            ServiceContainer.Register<IPushNotificationActionService>(() => new PushNotificationActionService());
        }
    }
}
