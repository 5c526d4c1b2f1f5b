/*
 * Registers this device for chat push notifications by POSTing its UserDevice record as JSON to a
 * platform-specific endpoint. The constructor fixes the delivery system from the runtime platform;
 * RegisterDeviceAsync fetches the device installation through a lazily resolved
 * IDeviceInstallationService and skips the call when there is no token. HTTP failures and
 * non-success replies are written to the console rather than thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.Push;
using Xamarin.Forms;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class NotificationRegistrationService : INotificationRegistrationService
    {
        private const string IosDeliverySystem = "CHAT_MOBILE_IOS";
        private const string AndroidDeliverySystem = "CHAT_MOBILE_ANDROID";

        private readonly string _chatPushRegisterBaseUrl =
            EnvironmentConfig.ChatPushRegisterBaseUrl;

        private readonly string _deliverySystem;
        private HttpClient _client;
        private IDeviceInstallationService _deviceInstallationService;
        /// <summary>
        /// Resolved from ServiceContainer on first use and cached; Resolve throws
        /// KeyNotFoundException if nothing was registered for the interface.
        /// </summary>
        private IDeviceInstallationService DeviceInstallationService =>
            _deviceInstallationService ?? (_deviceInstallationService =
                ServiceContainer.Resolve<IDeviceInstallationService>());

        public NotificationRegistrationService()
        {
            _client = new HttpClient();
            // Any platform other than iOS or Android throws here, so the service cannot be
            // constructed there.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    _deliverySystem = IosDeliverySystem;
                    break;
                case Device.Android:
                    _deliverySystem = AndroidDeliverySystem;
                    break;
                default:
                    throw new Exception("This app can only run on iOS or Android devices.");
            }
        }

        public async Task RegisterDeviceAsync()
        {
            var userDevice = DeviceInstallationService?.GetDeviceInstallation();
            // A null device or a blank token means nothing is sent.
            if (string.IsNullOrWhiteSpace(userDevice?.DeviceToken))
                await Task.CompletedTask;
            else
                await CreateDevice(userDevice);
        }

        private async Task CreateDevice(UserDevice userDevice)
        {
            // Example: on Android the URI is the base URL plus "/CHAT_MOBILE_ANDROID".
            var deviceRegisterUri = new Uri($"{_chatPushRegisterBaseUrl}/{_deliverySystem}");

            var payLoadContent =
                new StringContent(JsonConvert.SerializeObject(userDevice), Encoding.UTF8, "application/json");

            // Set on the shared client before every post so the current token is sent.
            _client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", App.AuthService.Token);
            try
            {
                var response = await _client.PostAsync(deviceRegisterUri, payLoadContent);
                if (!response.IsSuccessStatusCode)
                    Console.WriteLine("Could not register device");
            }
            catch (Exception e)
            {
                Console.WriteLine(@"\tERROR {0}", e.Message);
            }
        }
    }
}
