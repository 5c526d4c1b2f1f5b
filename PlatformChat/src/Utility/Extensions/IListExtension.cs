using System;
using System.Collections.Generic;
using System.Linq;

namespace PlatformChat.Utility.Extensions
{
    public static class IListExtension
    {
        /// <summary>
        /// Returns a new dictionary consisting of identity valued key value pairs from a list
        /// </summary>
        public static IDictionary<K, T> ToIdentityValuedDictionary<T, K>(this IList<T> list, Func<T, K> keyFunction)
        {
            // Duplicate keys throw ArgumentException.
            return list.ToDictionary(keyFunction, x => x);
        }

        /// <summary>
        /// Returns a new dictionary consisting of a transformed list of pairs
        /// </summary>
        public static IDictionary<K, V> ToDictionary<T, K, V>(this IList<T> list, Func<T, K> keyFunction, Func<T, V> valueFunction)
        {
            // Lazy selects: keyFunction and valueFunction each run once per item, during the loop
            // below.
            var keys = list.Select((item) => keyFunction(item));
            var values = list.Select((item) => valueFunction(item));
            var result = new Dictionary<K, V>(list.Count);

            // Dictionary.Add throws on a duplicate key, leaving no partial result returned.
            foreach (var (key, value) in keys.Zip(values, Tuple.Create))
                result.Add(key, value);

            return result;
        }

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            // Null list or null items is a silent no-op rather than an error.
            if (list == null || items == null)
            {
                return;
            }

            // List<T> is filled in one call; other IList types fall back to adding items one by
            // one.
            if (list is List<T> theList)
            {
                theList.AddRange(items);
                return;
            }

            foreach (var item in items)
            {
                list.Add(item);
            }
        }
    }
}
