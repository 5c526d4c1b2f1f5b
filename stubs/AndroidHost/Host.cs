// Stand-in for the Android device and OS that host part 003: the main thread, activity and app lifecycle, broadcasts,
// intent services, system services, secure settings, the back button and renderer creation (no drawing).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public static class Host
    {
        private static readonly MainLooper Looper = new MainLooper();
        private static readonly ConcurrentQueue<Exception> UnhandledErrors = new ConcurrentQueue<Exception>();
        private static readonly Dictionary<Type, ServiceWorker> RunningServices = new Dictionary<Type, ServiceWorker>();
        private static readonly ConcurrentDictionary<string, string> SecureSettings = new ConcurrentDictionary<string, string>();
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static Android.App.Application _application;

        static Host()
        {
            AndroidId = Convert.ToHexString(BitConverter.GetBytes(Random.Shared.NextInt64())).ToLowerInvariant();
        }

        public static Context ApplicationContext { get; } = new HostApplicationContext();

        public static NotificationManager NotificationManager { get; } = new NotificationManager();

        public static PowerManager PowerManager { get; } = new PowerManager();

        public static ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// Where the app's private files live (Forms' application store).
        /// </summary>
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "AndroidHost", Environment.ProcessId.ToString());

        /// <summary>
        /// Settings.Secure.AndroidId of this device.
        /// </summary>
        public static string AndroidId
        {
            get => GetSecureSetting(Android.Provider.Settings.Secure.AndroidId);
            set => SecureSettings[Android.Provider.Settings.Secure.AndroidId] = value;
        }

        public static Activity CurrentActivity { get; private set; }

        public static bool IsMainThread => Thread.CurrentThread == Looper.Thread;

        /// <summary>
        /// Exceptions that escaped the main thread's queue or a service, as would crash an app on a device.
        /// </summary>
        public static IReadOnlyList<Exception> Errors => UnhandledErrors.ToArray();

        /// <summary>
        /// The dialogs showing (alerts and action sheets the pages asked for), oldest first, until answered.
        /// </summary>
        public static IReadOnlyList<Dialog> Dialogs => Dialog.Open;

        public static void Post(Action action) => Looper.Post(_ => action(), null);

        public static void RunOnMainThread(Action action) => RunOnMainThread(() =>
        {
            action();
            return true;
        });

        public static T RunOnMainThread<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    result.SetResult(func());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public static Task RunOnMainThreadAsync(Func<Task> func) => RunOnMainThreadAsync(async () =>
        {
            await func();
            return true;
        });

        public static Task<T> RunOnMainThreadAsync<T>(Func<Task<T>> func)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try
                {
                    result.SetResult(await func());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            return result.Task;
        }

        /// <summary>
        /// Polls the condition on the main thread until it holds or the timeout passes; call it off the main thread.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!RunOnMainThread(condition))
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public static T Launch<T>(Bundle savedInstanceState = null) where T : Activity => (T)Launch(typeof(T), savedInstanceState);

        /// <summary>
        /// Starts an activity as Android does on the main thread: created, OnCreate, OnStart, OnResume.
        /// </summary>
        public static Activity Launch(Type activityType, Bundle savedInstanceState = null) => RunOnMainThread(() =>
        {
            CreateApplication();
            var activity = (Activity)Activator.CreateInstance(activityType, true);
            CurrentActivity = activity;
            activity.Create(savedInstanceState);
            activity.Start();
            activity.Resume();
            return activity;
        });

        /// <summary>
        /// The app goes to the background: the activity pauses (Forms sends the app to sleep).
        /// </summary>
        public static void Sleep() => RunOnMainThread(() => CurrentActivity?.Pause());

        /// <summary>
        /// The app returns to the foreground: the activity resumes (Forms resumes the app).
        /// </summary>
        public static void Resume() => RunOnMainThread(() => CurrentActivity?.Resume());

        /// <summary>
        /// Android's back button: the app's page handles it, else the activity finishes.
        /// </summary>
        public static void PressBack() => RunOnMainThread(() =>
        {
            if (Xamarin.Forms.Application.Current?.MainPage?.SendBackButtonPressed() != true)
                Finish();
        });

        /// <summary>
        /// Delivers a broadcast on the main thread, a copy of the intent to each declared receiver whose
        /// [IntentFilter] matches; returns the receivers, with the results they set.
        /// </summary>
        public static IReadOnlyList<BroadcastReceiver> SendBroadcast(Intent intent) => RunOnMainThread(() =>
        {
            CreateApplication();
            var receivers = new List<BroadcastReceiver>();
            foreach (var type in HostAssemblies().SelectMany(LoadableTypes)
                .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (type.GetCustomAttribute<BroadcastReceiverAttribute>() == null || !type.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Matches(intent)))
                    continue;
                var receiver = (BroadcastReceiver)Activator.CreateInstance(type, true);
                receiver.OnReceive(ApplicationContext, intent.Copy());
                receivers.Add(receiver);
            }
            return (IReadOnlyList<BroadcastReceiver>)receivers;
        });

        /// <summary>
        /// Waits until every started intent service has handled its queue and stopped.
        /// </summary>
        public static bool WaitForServices(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                lock (RunningServices)
                    if (RunningServices.Count == 0)
                        return true;
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Creates, on the main thread, the renderer exported for the element and for each of its descendants
        /// (once per element): the renderer is constructed with the activity and given the element, so its
        /// OnElementChanged runs and makes its Control. Returns the renderers of the tree.
        /// </summary>
        public static IReadOnlyList<IVisualElementRenderer> Render(Element root) => RunOnMainThread(() =>
        {
            var rendered = new List<IVisualElementRenderer>();
            foreach (var element in new[] { root }.Concat(((IElementController)root).Descendants()).OfType<VisualElement>())
            {
                if (!Renderers.TryGetValue(element, out var renderer))
                {
                    var rendererType = GetRendererType(element.GetType());
                    if (rendererType == null)
                        continue;
                    renderer = (IVisualElementRenderer)Activator.CreateInstance(rendererType, (Context)CurrentActivity ?? ApplicationContext);
                    Renderers.Add(element, renderer);
                    renderer.SetElement(element);
                }
                rendered.Add(renderer);
            }
            return (IReadOnlyList<IVisualElementRenderer>)rendered;
        });

        public static IVisualElementRenderer GetRenderer(VisualElement element) => Renderers.TryGetValue(element, out var renderer) ? renderer : null;

        /// <summary>
        /// The renderer exported with [assembly: ExportRenderer] for the type or its nearest base; the app's
        /// exports win over the platform's own.
        /// </summary>
        public static Type GetRendererType(Type elementType)
        {
            var exports = new Dictionary<Type, Type>();
            foreach (var assembly in HostAssemblies().OrderBy(a => a == typeof(Host).Assembly ? 0 : 1))
                foreach (var export in assembly.GetCustomAttributes<ExportRendererAttribute>())
                    exports[export.ElementType] = export.RendererType;
            for (var type = elementType; type != null; type = type.BaseType)
                if (exports.TryGetValue(type, out var rendererType))
                    return rendererType;
            return null;
        }

        internal static object GetSystemService(string name) => name switch
        {
            Context.NotificationService => NotificationManager,
            Context.PowerService => PowerManager,
            _ => null
        };

        internal static string GetSecureSetting(string name) => SecureSettings.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// As Android's IntentService: one instance per service works through its intents in order on its own
        /// worker thread, and stops when its queue is empty.
        /// </summary>
        internal static void StartService(Intent intent)
        {
            CreateApplication();
            lock (RunningServices)
            {
                if (!RunningServices.TryGetValue(intent.Component, out var worker))
                    RunningServices[intent.Component] = worker = new ServiceWorker((IntentService)Activator.CreateInstance(intent.Component, true));
                worker.Pending++;
                worker.Tail = worker.Tail.ContinueWith(_ => worker.Handle(intent.Copy(), intent.Component), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// The app asked to quit: its activity pauses and finishes.
        /// </summary>
        internal static void Finish() => RunOnMainThread(() =>
        {
            CurrentActivity?.Pause();
            CurrentActivity = null;
        });

        /// <summary>
        /// As Android at the process's start, before its first activity, broadcast or service: the app's [Application]
        /// class is created once, on the main thread, and its OnCreate runs.
        /// </summary>
        private static void CreateApplication() => RunOnMainThread(() =>
        {
            if (_application != null)
                return;
            var type = HostAssemblies().SelectMany(LoadableTypes).FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            _application = type == null ? null : (Android.App.Application)Activator.CreateInstance(type, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            _application?.OnCreate();
        });

        internal static void Report(Exception e)
        {
            UnhandledErrors.Enqueue(e);
            Console.Error.WriteLine("AndroidHost: unhandled " + e);
        }

        private static IEnumerable<Assembly> HostAssemblies()
        {
            var name = typeof(Host).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(Host).Assembly || !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == name));
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private sealed class HostApplicationContext : Context
        {
        }

        private sealed class ServiceWorker
        {
            private readonly IntentService _service;

            public ServiceWorker(IntentService service)
            {
                _service = service;
            }

            public int Pending { get; set; }

            public Task Tail { get; set; } = Task.CompletedTask;

            public void Handle(Intent intent, Type component)
            {
                try
                {
                    _service.HandleIntent(intent);
                }
                catch (Exception e)
                {
                    Report(e);
                }
                finally
                {
                    lock (RunningServices)
                        if (--Pending == 0)
                            RunningServices.Remove(component);
                }
            }
        }

        /// <summary>
        /// The main thread's looper: one thread that runs posted work in order, with itself as the
        /// SynchronizationContext so awaits return to it.
        /// </summary>
        private sealed class MainLooper : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue =
                new BlockingCollection<(SendOrPostCallback, object)>();

            public MainLooper()
            {
                Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                Thread.Start();
            }

            public Thread Thread { get; }

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state) => RunOnMainThread(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            private void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception e)
                    {
                        Report(e);
                    }
                }
            }
        }
    }
}
