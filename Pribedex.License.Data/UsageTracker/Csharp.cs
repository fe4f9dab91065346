/*
 * Dictionary extension helpers for lookups that tolerate a missing key.
 */
using System;
using System.Collections.Generic;

namespace Pribedex.License.Data.UsageTracker
{
    public static class Csharp
    {
        /// <summary>
        /// Calls generator only when the key is missing, then stores and returns its result. Later
        /// calls with the same key return that stored value.
        /// </summary>
        internal static TValue GetOrCreate<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, Func<TValue> generator)
        {
            TValue result;
            if (dic.TryGetValue(key, out result))
                return result;
            result = generator();
            dic.Add(key, result);
            return result;
        }

        /// <summary>
        /// Returns default(TValue) for a missing key, such as null or 0. A stored default value
        /// looks the same as an absent key.
        /// </summary>
        internal static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key)
        {
            TValue result;
            if (dic.TryGetValue(key, out result))
                return result;
            return default(TValue);
        }
    }
}
