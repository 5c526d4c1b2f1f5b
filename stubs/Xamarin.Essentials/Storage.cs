// Stand-in for Xamarin.Essentials Preferences and SecureStorage: values kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string, string>();

        public static string Get(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            // A null value is stored and read back as null. Xamarin.Essentials removes the key
            // instead, so Get then returns the default.
            Values[key] = value;
        }
    }

    public static class SecureStorage
    {
        private static readonly ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            return Task.FromResult(Values.TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            Values[key] = value;
            return Task.CompletedTask;
        }
    }
}
