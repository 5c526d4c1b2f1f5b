/*
 * Checks the Android side of the app on the host. Each test launches MainActivity, then does one
 * of three things: sends intents through Host.SendBroadcast and waits for the services they start,
 * renders controls, or resolves platform services from ServiceContainer. Push builds intents from
 * alternating extra keys and values. Deliver measures the app's wake lock around one delivery, so
 * a test can require every acquire to be matched by a release. The later tests log in through the
 * login page's view model and check device registrations in the chat store. They check the
 * push-action handler by capturing console output. Tests that log in also log out at their end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views.InputMethods;
using AndroidHost;
using PlatformChat.Droid;
using PlatformChat.Droid.Service;
using PlatformChat.Service;
using PlatformChat.Tests.Support;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AColor = Android.Graphics.Color;
using Application = Xamarin.Forms.Application;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace PlatformChat.Tests.Droid
{
    /// <summary>
    /// Part 003 on the Android host stand-in: each test launches its own MainActivity (a new App) and
    /// delivers intents through the host as Android would.
    /// </summary>
    public class DroidTests
    {
        /// <summary>
        /// The app's package name, added as a category to every intent that Push builds.
        /// </summary>
        private const string Package = "com.jalverix.platform.platformchat";
        /// <summary>
        /// The action of a push message delivered through Google Cloud Messaging.
        /// </summary>
        private const string Receive = "com.google.android.c2dm.intent.RECEIVE";
        /// <summary>
        /// The action that delivers a registration token through Google Cloud Messaging.
        /// </summary>
        private const string Register = "com.google.android.c2dm.intent.REGISTER";
        /// <summary>
        /// Upper bound for each wait on services, pages and device registrations.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The app's wake lock, found by its tag. It is null until the app creates one, and
        /// LockCounts then reports zero acquires and releases.
        /// </summary>
        private static PowerManager.WakeLock WakeLock => Host.PowerManager.WakeLocks.FirstOrDefault(w => w.Tag == "CareChat WakeLock Tag");

        private static (int Acquired, int Released) LockCounts() => (WakeLock?.AcquireCount ?? 0, WakeLock?.ReleaseCount ?? 0);

        private static void Launch()
        {
            // Both properties are read, and the results dropped, before the app launches, so any
            // work their getters do happens first.
            _ = Stands.Collector;
            _ = Stands.Chat;
            // Notifications from earlier tests are cancelled, so Assert.Single sees only this
            // test's notification.
            Host.NotificationManager.CancelAll();
            Host.Launch<MainActivity>();
        }

        private static Intent Push(string action, params string[] extras)
        {
            var intent = new Intent(action).AddCategory(Package);
            // Extras come as key and value pairs: index i is a key and i + 1 is its value, so
            // callers pass an even number of strings.
            for (var i = 0; i < extras.Length; i += 2)
                intent.PutExtra(extras[i], extras[i + 1]);
            return intent;
        }

        /// <summary>Broadcasts the intent, waits for the service, and counts the wake lock's acquires and releases meanwhile.</summary>
        private static (IReadOnlyList<BroadcastReceiver> Receivers, int Acquired, int Released) Deliver(Intent intent)
        {
            // Counts are taken before the broadcast and again after all started services finish.
            // The difference is what this one delivery did. WakeLock must exist by the end,
            // because it is dereferenced without a null check.
            var before = LockCounts();
            var receivers = Host.SendBroadcast(intent);
            Assert.True(Host.WaitForServices(Timeout));
            return (receivers, WakeLock.AcquireCount - before.Acquired, WakeLock.ReleaseCount - before.Released);
        }

        private static async Task LogIn()
        {
            // The task from OnLogin is returned out of the main-thread call, so awaiting it covers
            // the whole login. The switch to AppShell is then waited for.
            await Host.RunOnMainThreadAsync(() =>
            {
                var model = ((LoginPage)Application.Current.MainPage).LoginPageViewModel;
                model.Username = "anna.berg";
                model.Password = "anna-pass";
                return model.OnLogin();
            });
            Assert.True(Host.WaitFor(() => Application.Current.MainPage is AppShell, Timeout));
        }

        private static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            // Output goes to a synchronised writer, so writes from other threads during the action
            // do not interleave. The original writer is restored in finally, even if the action
            // throws.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// Spins until the chat store holds a DeviceRecord equal to one built from 1, the tenant
        /// id, CHAT_MOBILE_ANDROID, the host's Android id, gcm, the token and the device model. A
        /// mismatch in any field keeps it spinning until Timeout.
        /// </summary>
        private static bool DeviceRegistered(string token, long tenantId) => SpinWait.SpinUntil(() => Stands.Chat.Store.Devices.Contains(
            new global::ChatService.DeviceRecord(1, tenantId, "CHAT_MOBILE_ANDROID", Host.AndroidId, "gcm", token, DeviceInfo.Model)), Timeout);

        [Fact]
        public void D1_LaunchShowsLoginWithThePlatformServicesRegistered()
        {
            Launch();
            Assert.IsType<LoginPage>(Application.Current.MainPage);
            Assert.IsType<DeviceInstallationService>(ServiceContainer.Resolve<IDeviceInstallationService>());
            Assert.IsType<NotificationRegistrationService>(ServiceContainer.Resolve<INotificationRegistrationService>());
            Assert.IsType<PushNotificationActionService>(ServiceContainer.Resolve<IPushNotificationActionService>());
        }

        [Theory]
        [InlineData(Receive)]
        [InlineData("com.google.firebase.MESSAGING_EVENT")]
        public void D2_PushWhileAsleepPostsANotificationUnderAReleasedWakeLock(string action)
        {
            Launch();
            // Sleeping puts the app in the background, where a push must raise a notification.
            Host.Sleep();
            // The extras give the title, the body and a thread-id. The thread id comes back as the
            // action of the notification's content intent, 42 here.
            var delivered = Deliver(Push(action, "title", "Anna Berg", "body", "Lunch?", "thread-id", "42"));
            var notification = Assert.Single(Host.NotificationManager.Notifications.Values);
            Assert.Equal(("Anna Berg", "Lunch?", "42"), (notification.ContentTitle, notification.ContentText, notification.ContentIntent.Intent.Action));
            Assert.NotNull(Host.NotificationManager.GetNotificationChannel(notification.ChannelId));
            // One acquire, one release and a lock no longer held show that the service released
            // the wake lock after handling the push.
            Assert.Equal((1, 1, false), (delivered.Acquired, delivered.Released, WakeLock.IsHeld));
        }

        [Fact]
        public void D2_PushInTheForegroundPostsNothing()
        {
            Launch();
            // In the foreground the push still cycles the wake lock once, but no notification is
            // posted.
            var delivered = Deliver(Push(Receive, "title", "Anna Berg", "body", "Lunch?"));
            Assert.Empty(Host.NotificationManager.Notifications);
            Assert.Equal((1, 1, false), (delivered.Acquired, delivered.Released, WakeLock.IsHeld));
        }

        [Fact]
        public void D2_PushWithoutTitleOrThreadFallsBackToTheAppTitleAndThreadZero()
        {
            Launch();
            Host.Sleep();
            // The only extra is default, with no title or thread-id. Its value becomes the text, a
            // fixed app title becomes the heading, and 0 becomes the thread.
            Deliver(Push(Receive, "default", "Lunch?"));
            var notification = Assert.Single(Host.NotificationManager.Notifications.Values);
            Assert.Equal(("Brirevia CareChat", "Lunch?", "0"), (notification.ContentTitle, notification.ContentText, notification.ContentIntent.Intent.Action));
        }

        [Fact]
        public void D3_RegistrationStoresTheTokenUnlessItCarriesAnError()
        {
            Launch();
            // A REGISTER intent's device_identifier becomes the installation service's token. A
            // second one that also carries error leaves the earlier token in place.
            Deliver(Push(Register, "device_identifier", "token-d3"));
            Assert.Equal("token-d3", ServiceContainer.Resolve<IDeviceInstallationService>().Token);
            Deliver(Push(Register, "device_identifier", "token-bad", "error", "SERVICE_NOT_AVAILABLE"));
            Assert.Equal("token-d3", ServiceContainer.Resolve<IDeviceInstallationService>().Token);

            // Back on LoginPage finishes the activity; the app opened again still holds the token.
            Host.PressBack();
            Launch();
            Assert.Equal("token-d3", ServiceContainer.Resolve<IDeviceInstallationService>().Token);
        }

        [Fact]
        public void D4_BootCompletedStartsTheServiceWhichHandlesNothingAndReleasesItsWakeLock()
        {
            Launch();
            Host.Sleep();
            var token = ServiceContainer.Resolve<IDeviceInstallationService>().Token;
            // Boot completed is answered by GcmBootReceiver alone, with result code Ok. The
            // service it starts cycles the wake lock once, posts nothing and leaves the token
            // unchanged.
            var delivered = Deliver(new Intent(Intent.ActionBootCompleted));
            Assert.Equal(Result.Ok, Assert.IsType<GcmBootReceiver>(Assert.Single(delivered.Receivers)).ResultCode);
            Assert.Equal((1, 1, false), (delivered.Acquired, delivered.Released, WakeLock.IsHeld));
            Assert.Empty(Host.NotificationManager.Notifications);
            Assert.Equal(token, ServiceContainer.Resolve<IDeviceInstallationService>().Token);
        }

        [Fact]
        public void D4_BootReceiverIgnoresOtherActions()
        {
            Launch();
            var before = LockCounts();
            var receiver = new GcmBootReceiver();
            // The receiver is called directly with another action. The wake lock counts must not
            // move, and the result code must become Canceled.
            Host.RunOnMainThread(() => receiver.OnReceive(Host.ApplicationContext, new Intent("android.intent.action.MY_PACKAGE_REPLACED")));
            Assert.True(Host.WaitForServices(Timeout));
            Assert.Equal((before, Result.Canceled), (LockCounts(), receiver.ResultCode));
        }

        [Fact]
        public void D5_ComboRendererGivesTheOutlinedWhiteBoxFocusColourAndDoneKey()
        {
            Launch();
            var combo = Host.RunOnMainThread(() => new CustomComboBox());
            // Rendering the combo box through the host creates the CustomComboBoxRenderer that the
            // assertions inspect.
            Host.Render(combo);
            var control = Assert.IsType<CustomComboBoxRenderer>(Host.GetRenderer(combo)).Control;
            var box = Assert.IsType<GradientDrawable>(control.Background);
            // Unfocused, the box has a white fill, a light grey border of width 2, and top padding
            // of 8.
            Assert.Equal((AColor.White, AColor.LightGray, 2, 8), (box.FillColor, box.StrokeColor, box.StrokeWidth, control.PaddingTop));
            // The inner edit text shows Done and reports ActionDone as both its action id and its
            // options.
            Assert.Equal(("Done", ImeAction.ActionDone, ImeAction.ActionDone),
                (control.GetAutoEditText().ImeActionLabel, control.GetAutoEditText().ImeActionId, control.GetAutoEditText().ImeOptions));

            Assert.True(Host.RunOnMainThread(() => combo.Focus()));
            // Focus changes only the border colour. Unfocus below brings back light grey.
            Assert.Equal((AColor.White, new AColor(0x00, 0x76, 0xA8)), (box.FillColor, box.StrokeColor));
            Host.RunOnMainThread(() => combo.Unfocus());
            Assert.Equal((false, AColor.White, AColor.LightGray), (combo.IsFocused, box.FillColor, box.StrokeColor));

            // Detached from its element, the renderer leaves the border as it was when the element's focus changes.
            Assert.True(Host.RunOnMainThread(() => combo.Focus()));
            // OnElementChanged is non-public, so it is invoked by reflection. The event args carry
            // the combo as the old element and null as the new one, which detaches the renderer.
            Host.RunOnMainThread(() => typeof(CustomComboBoxRenderer).GetMethod("OnElementChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Host.GetRenderer(combo), new object[] { new ElementChangedEventArgs<SfComboBox>(combo, null) }));
            Host.RunOnMainThread(() => combo.Unfocus());
            Assert.Equal(new AColor(0x00, 0x76, 0xA8), box.StrokeColor);
        }

        [Fact]
        public void D5_EntryRendersThroughTheCustomRendererAsTheBase()
        {
            Launch();
            // A plain Entry renders through CustomEntryRenderer, which hands its text and
            // placeholder to the native control's text and hint.
            var entry = Host.RunOnMainThread(() => new Entry { Text = "anna.berg", Placeholder = "Username" });
            Host.Render(entry);
            var control = Assert.IsType<CustomEntryRenderer>(Host.GetRenderer(entry)).Control;
            Assert.Equal(("anna.berg", "Username"), (control.Text, control.Hint));
        }

        [Fact]
        public void D6_DeviceInstallationCarriesTheDeviceIdGcmTokenAndModel()
        {
            Launch();
            var service = ServiceContainer.Resolve<IDeviceInstallationService>();
            // The token is set directly, so the installation's device token can be compared with a
            // known value.
            service.Token = "token-d6";
            var device = service.GetDeviceInstallation();
            Assert.Equal((Host.AndroidId, "gcm", "token-d6", DeviceInfo.Model), (device.DeviceIdentifier, device.Platform, device.DeviceToken, device.DeviceType));
        }

        [Theory]
        [InlineData(2, 1, "Your Android version is outdated. Notifications are supported on Android 2.2 and above. You are running 2.1.")]
        [InlineData(2, 2, null)]
        public void D6_DeviceInstallationIsRefusedBelowAndroid22(int major, int minor, string error)
        {
            Launch();
            var service = ServiceContainer.Resolve<IDeviceInstallationService>();
            // DeviceInfo.Version is static and shared by every test, so the original value is
            // restored in finally. Version 2.1 is refused with the message; 2.2 is accepted.
            var original = DeviceInfo.Version;
            DeviceInfo.Version = new Version(major, minor);
            try
            {
                if (error == null)
                    Assert.Equal("gcm", service.GetDeviceInstallation().Platform);
                else
                    Assert.Equal(error, Assert.Throws<Exception>(() => service.GetDeviceInstallation()).Message);
            }
            finally
            {
                DeviceInfo.Version = original;
            }
        }

        [Fact]
        public async Task A14_LoginAndTenantSwitchRegisterTheDeviceWithTheChatService()
        {
            // The token arrives before the app is launched, as after a reboot or a refresh while it is closed. The host
            // finds the installed app among the loaded assemblies, so the app's assembly is loaded first.
            RuntimeHelpers.RunClassConstructor(typeof(MainApplication).TypeHandle);
            // A unique token keeps this test's registrations apart from others in the chat store.
            var token = "token-" + Guid.NewGuid();
            // The token is delivered before Launch, so the app already holds it when the login
            // registers the device.
            Deliver(Push(Register, "device_identifier", token));
            Launch();
            await LogIn();
            // The login registers the device for tenant 1.
            Assert.True(DeviceRegistered(token, 1));

            var tenantsPage = Host.RunOnMainThread(() => new TenantsPage());
            await Host.RunOnMainThreadAsync(async () =>
            {
                // SwitchTenant must succeed, and a ChangeTenant message from a TenantsPage follows
                // it. The device must then be registered again for tenant 2 with the same token.
                Assert.Equal(AuthorizationService.StatusSuccess, await global::PlatformChat.App.AuthService.SwitchTenant(2));
                MessagingCenter.Send(tenantsPage, "ChangeTenant");
            });
            Assert.True(DeviceRegistered(token, 2));
            AppDriver.LogOut((AppShell)AppDriver.MainPage);
        }

        [Fact]
        public async Task A14_WithoutATokenNothingIsPosted()
        {
            Launch();
            // With the token cleared, neither the login nor an explicit RegisterDeviceAsync may
            // add a device to the store.
            ServiceContainer.Resolve<IDeviceInstallationService>().Token = null;
            var before = Stands.Chat.Store.Devices;
            await LogIn();
            await ServiceContainer.Resolve<INotificationRegistrationService>().RegisterDeviceAsync();
            Assert.Equal(before, Stands.Chat.Store.Devices);
            AppDriver.LogOut((AppShell)AppDriver.MainPage);
        }

        [Theory]
        [InlineData("NEW_CHAT", "NewChatPushAction action received")]
        [InlineData("NEW_CHAT_MESSAGE", "NewChatMessagePushAction action received")]
        [InlineData("SOMETHING_ELSE", null)]
        public async Task A15_PushActionsReachTheShellsHandler(string action, string expected)
        {
            Launch();
            await LogIn();
            var service = ServiceContainer.Resolve<IPushNotificationActionService>();
            // TriggerAction runs on the main thread while console output is captured. Known
            // actions write their handler's line, and an unknown action writes no such line.
            var output = CaptureConsole(() => Host.RunOnMainThread(() => service.TriggerAction(action)));
            if (expected == null)
                Assert.DoesNotContain("action received", output);
            else
                Assert.Contains(expected, output);
            AppDriver.LogOut((AppShell)AppDriver.MainPage);
        }
    }
}
