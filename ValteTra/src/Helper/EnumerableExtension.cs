/*
 * Null-tolerant sequence helpers plus a fork-join loop. EachParallel queues one thread-pool work
 * item per element, each with its own event, and blocks the caller until every event is set, so
 * the call returns only after all actions have finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ValteTra.Helper
{
    public static class EnumerableExtension
    {
        /// <summary>
        /// False for a null or empty sequence.
        /// </summary>
        public static bool SafeAny<T>(this IEnumerable<T> list)
        {
            return list != null && list.Any();
        }

        public static void EachParallel<T>(this IEnumerable<T> list, Action<T> action)
        {
            if (list == null) {
                throw new ArgumentNullException("list");
            }
            if (action == null) {
                throw new ArgumentNullException("action");
            }
            // The sequence is materialized once so that counting and enumerating do not re-run a
            // lazy source. An empty array returns at once, and a single element runs on the
            // calling thread without the pool.
            list = list.ToArray();
            int size = list.Count();
            if (size == 0) {
                return;
            }
            if (size == 1) {
                action(list.First());
                return;
            }

            var waitHandles = new List<ManualResetEvent>();
            foreach (T item in list) {
                var resetEvent = new ManualResetEvent(false);
                waitHandles.Add(resetEvent);

                ThreadPool.QueueUserWorkItem((data) => {
                    try {
                        action((T)data);
                    }
                    finally {
                        // The event is set in finally so the caller's wait still ends when the
                        // action throws.
                        resetEvent.Set();
                    }
                }, item);
            }

            foreach (ManualResetEvent waitHandle in waitHandles) {
                waitHandle.WaitOne();
            }
        }

        public static T SafeElementAt<T>(this IEnumerable<T> list, int index)
        {
            // Count() walks the whole sequence unless it is a collection. An index of 5 on three
            // elements, or an index of -1, yields default(T) instead of throwing.
            if (index < 0 || list.Count() <= index) {
                return default(T);
            }

            return list.ElementAt(index);
        }
    }

}
