using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Pribedex.Core.Wpf
{
    /// <summary>
    /// Sorts bound collections in place, so bindings keep their items.
    /// </summary>
    public static class Sorting
    {
        /// <summary>
        /// Orders the collection by the given key, ascending, moving items instead of replacing
        /// them. Items with equal keys keep their order.
        /// </summary>
        public static void BubbleSort<T, TKey>(ObservableCollection<T> collection, Func<T, TKey> key)
        {
            var comparer = Comparer<TKey>.Default;
            for (var end = collection.Count - 1; end > 0; end--)
            {
                for (var i = 0; i < end; i++)
                {
                    if (comparer.Compare(key(collection[i]), key(collection[i + 1])) > 0)
                    {
                        collection.Move(i, i + 1);
                    }
                }
            }
        }
    }
}
