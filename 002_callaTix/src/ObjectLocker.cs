using System;
using System.Collections.Concurrent;

namespace callaTix
{
    /// <summary>
    /// Runs work for one key at a time (e.g. one upload per document).
    /// </summary>
    public class ObjectLocker
    {
        private static readonly ObjectLocker Instance = new ObjectLocker();
        private readonly ConcurrentDictionary<string, object> locks = new ConcurrentDictionary<string, object>();

        public static ObjectLocker getInstance() => Instance;

        public T ExecuteLocked<T>(string key, Func<T> action)
        {
            // One lock object is kept per key and is never removed. Work under different keys runs
            // concurrently, and keys compare ordinally.
            lock (locks.GetOrAdd(key, _ => new object()))
            {
                return action();
            }
        }
    }
}
