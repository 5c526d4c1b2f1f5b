// Stand-in for the Syncfusion data source extension methods the app calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Syncfusion.DataSource.Extensions
{
    public static class DataSourceExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }
    }
}
