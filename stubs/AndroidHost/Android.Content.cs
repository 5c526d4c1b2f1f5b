// Stand-in for Android's Android.Content types (Context, Intent, BroadcastReceiver and their attributes) as part 003 calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public abstract class Context
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        public ContentResolver ContentResolver => AndroidHost.Host.ContentResolver;

        public object GetSystemService(string name) => AndroidHost.Host.GetSystemService(name);

        public void StartService(Intent service) => AndroidHost.Host.StartService(service);
    }

    /// <summary>
    /// Empty in this stub; Android's ContentResolver queries and changes content providers.
    /// </summary>
    public class ContentResolver
    {
    }

    public class Intent
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";

        private readonly Dictionary<string, string> _extras = new Dictionary<string, string>();

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The context is ignored here; Android builds the component name from the context's
        /// package and the class.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            SetClass(packageContext, type);
        }

        public string Action { get; set; }

        public ICollection<string> Categories { get; } = new HashSet<string>();

        /// <summary>
        /// The component the intent names (stand-in for Android's ComponentName).
        /// </summary>
        public Type Component { get; private set; }

        public Bundle Extras => _extras.Count == 0 ? null : new Bundle(_extras);

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetClass(Context packageContext, Type type)
        {
            Component = type;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        /// <summary>
        /// Only string extras exist in this stub; Android's Intent also takes numbers, booleans,
        /// arrays, bundles and parcelables.
        /// </summary>
        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var value) ? value : null;

        internal Intent Copy()
        {
            var copy = new Intent(Action) { Component = Component };
            copy.ReplaceExtras(this);
            foreach (var category in Categories)
                copy.Categories.Add(category);
            return copy;
        }

        internal void ReplaceExtras(Intent other)
        {
            _extras.Clear();
            foreach (var pair in other._extras)
                _extras[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Compares only action, component and categories; Android's filterEquals also compares
        /// data, type and package.
        /// </summary>
        internal bool FilterEquals(Intent other) =>
            Action == other.Action && Component == other.Component && new HashSet<string>(Categories).SetEquals(other.Categories);
    }

    public abstract class BroadcastReceiver
    {
        public Result ResultCode { get; set; }

        public string ResultData { get; set; }

        public Bundle ResultExtras { get; set; }

        public abstract void OnReceive(Context context, Intent intent);

        public void SetResult(Result code, string data, Bundle extras)
        {
            ResultCode = code;
            ResultData = data;
            ResultExtras = extras;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        /// <summary>
        /// Android's rule: the action is one of the filter's, and every category of the intent is in the filter.
        /// </summary>
        public bool Matches(Intent intent) =>
            Actions.Contains(intent.Action) && intent.Categories.All(c => Categories?.Contains(c) == true);
    }
}
