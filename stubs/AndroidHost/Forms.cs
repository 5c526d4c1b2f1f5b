// Stand-in for Xamarin.Forms' Android platform start-up: Forms.Init and the platform services it installs
// (main-thread dispatch, timers, ticker, named sizes, system resources, application store).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            if (IsInitialized)
                return;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesDeserializer>();
            IsInitialized = true;
        }
    }

    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly HashSet<Timer> Timers = new HashSet<Timer>();

        public bool IsInvokeRequired => !AndroidHost.Host.IsMainThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// In this stub the theme is always Light, while Forms' Android service reports the
        /// device's dark or light mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => AndroidHost.Host.Post(action);

        public Ticker CreateTicker() => new HostTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            _ => 14
        };

        /// <summary>
        /// In this stub every name gives Color.Default, while Forms' Android service looks the name
        /// up among the platform's colours.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new ApplicationStore();

        /// <summary>
        /// The empty body in this stub means no URI is opened; Forms' Android service starts a view
        /// intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
        }

        /// <summary>
        /// Runs the callback on the main thread after each interval for as long as it returns true.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => AndroidHost.Host.Post(() =>
            {
                var again = false;
                try
                {
                    again = callback();
                }
                finally
                {
                    if (again)
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        lock (Timers)
                        {
                            Timers.Remove(timer);
                            timer.Dispose();
                        }
                }
            }));
            lock (Timers)
                Timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => AndroidHost.Host.Finish();

        /// <summary>
        /// No drawing: a view's text is measured as lines of average-width characters at its font size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Forms' Android service measures through the element's native renderer; this stub
            // estimates instead. For example, 20 characters at size 14 are 154 wide, so with a
            // width constraint of 100 they take 2 lines and 33.6 high.
            var text = view.GetType().GetProperty("Text")?.GetValue(view) as string ?? string.Empty;
            var fontSize = view.GetType().GetProperty("FontSize")?.GetValue(view) is double size && size > 0 ? size : 14;
            var textWidth = text.Length * fontSize * 0.55;
            var width = Math.Min(widthConstraint, textWidth);
            var lines = width > 0 ? Math.Max(1, Math.Ceiling(textWidth / width)) : 1;
            return new SizeRequest(new Size(width, Math.Min(heightConstraint, lines * fontSize * 1.2)));
        }
    }

    internal sealed class HostTicker : Ticker
    {
        private Timer _timer;

        protected override void EnableTimer() => _timer = new Timer(_ => AndroidHost.Host.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        /// <summary>
        /// This stub uses a fixed 1080 by 1920 screen, about 411.4 by 731.4 after scaling, while a
        /// device reports its own display metrics.
        /// </summary>
        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            void Add(string key, NamedSize size) => resources[key] = new Style(typeof(Label))
            {
                Setters = { new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) } }
            };
            Add(Device.Styles.TitleStyleKey, NamedSize.Title);
            Add(Device.Styles.SubtitleStyleKey, NamedSize.Subtitle);
            Add(Device.Styles.BodyStyleKey, NamedSize.Body);
            Add(Device.Styles.CaptionStyleKey, NamedSize.Caption);
            Add(Device.Styles.ListItemTextStyleKey, NamedSize.Medium);
            Add(Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small);
            return resources;
        }
    }

    /// <summary>
    /// The app's private file store, under AndroidHost.Host.DataDirectory.
    /// </summary>
    internal sealed class ApplicationStore : IIsolatedStorageFile
    {
        private static string FullPath(string path) => Path.Combine(Directory.CreateDirectory(AndroidHost.Host.DataDirectory).FullName, path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(FullPath(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(FullPath(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(FullPath(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(FullPath(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(FullPath(path), mode, access, share));
    }

    /// <summary>
    /// Keeps Application.Properties in the application store.
    /// </summary>
    internal sealed class PropertiesDeserializer : IDeserializer
    {
        private const string StoreFile = "properties.xml";
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        public async Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var store = new ApplicationStore();
            if (!await store.GetFileExistsAsync(StoreFile))
                return new Dictionary<string, object>();
            using (var stream = await store.OpenFileAsync(StoreFile, FileMode.Open, FileAccess.Read))
                return (Dictionary<string, object>)Serializer.ReadObject(stream);
        }

        public async Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (var stream = await new ApplicationStore().OpenFileAsync(StoreFile, FileMode.Create, FileAccess.Write))
                Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
        }
    }
}
