/*
 * Extension methods that add, move or remove items in an ObservableCollection one at a time, so
 * bound views receive a separate change notification for each step.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PlatformChat.Utility.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> observableCollection, IEnumerable<T> enumerable)
        {
            foreach (var item in enumerable)
            {
                observableCollection.Add(item);
            }
        }

        public static void MoveToFront<T>(this ObservableCollection<T> observableCollection, int index)
        {
            if (index == 0)
            {
                return;
            }
            var currentItem = observableCollection[index];
            observableCollection.RemoveAt(index);
            observableCollection.Insert(0, currentItem);
        }
        /// <summary>
        /// The slot is refilled with the item passed in rather than the one removed, and
        /// forceReplace makes a same-position call still remove and reinsert, which refreshes that
        /// slot.
        /// </summary>
        public static void MoveToLocation<T>(this ObservableCollection<T> observableCollection, int existingLocation, int newLocation, T item, bool forceReplace = false)
        {
            if (!forceReplace && existingLocation == newLocation)
            {
                return;
            }
            observableCollection.RemoveAt(existingLocation);
            observableCollection.Insert(newLocation, item);
        }

        public static void RemoveAllAfter<T>(this ObservableCollection<T> observableCollection, int beginIndex)
        {
            var numItemsToRemove = observableCollection.Count - beginIndex;
            // A beginIndex past the end gives a negative count and returns, while beginIndex equal
            // to Count removes nothing.
            if (0 > numItemsToRemove)
            {
                return;
            }
            observableCollection.RemoveItems(beginIndex, numItemsToRemove);
        }

        public static void RemoveItems<T>(this ObservableCollection<T> observableCollection, int beginIndex, int count)
        {
            if (count > observableCollection.Count)
            {
                return;
            }
            // Removing at the same index each time works because every removal shifts the next
            // item down into beginIndex.
            for (var x = 1; x <= count; x++)
            {
                observableCollection.RemoveAt(beginIndex);
            }
        }
    }
}
