/*
 * Declares two service contracts: asynchronous device registration, and an action service whose
 * TriggerAction method sits beside an ActionTriggered event carrying a PushNotificationAction.
 */
using System.Threading.Tasks;
using PlatformChat.Models.Push;
using System;

namespace PlatformChat.Service
{
    public interface INotificationRegistrationService
    {
        Task RegisterDeviceAsync();
    }

    public interface IPushNotificationActionService
    {
        void TriggerAction(string action);
        event EventHandler<PushNotificationAction> ActionTriggered;
    }
}
