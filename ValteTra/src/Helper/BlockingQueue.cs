/*
 * Bounded FIFO queue for producer and consumer threads, with the inner queue object serving as the
 * monitor for every wait and pulse. Enqueue blocks while maxSize items are held, and Dequeue
 * blocks while the queue is empty. Close sets a flag that only TryDequeue reads: TryDequeue drains
 * the remaining items and then returns false, while Enqueue and Dequeue do not react to the flag.
 */
using System.Collections.Generic;
using System.Threading;

namespace ValteTra.Helper
{
    public class BlockingQueue<T>
    {
        /// <summary>
        /// With maxSize zero or less, Enqueue waits forever, because Count is never below it.
        /// </summary>
        private readonly int maxSize;
        private bool _closing;
        private readonly Queue<T> queue = new Queue<T>();

        public BlockingQueue(int maxSize)
        {
            this.maxSize = maxSize;
        }

        public int Count
        {
            get
            {
                return queue.Count;
            }
        }

        public void Enqueue(T item)
        {
            lock (queue)
            {
                while (queue.Count >= maxSize)
                {
                    Monitor.Wait(queue);
                }
                queue.Enqueue(item);
                // Consumers can only be waiting while the queue is empty, so PulseAll is sent just
                // on the step from empty to one item. Any woken producers recheck their own
                // condition and wait again.
                if (queue.Count == 1)
                {
                    // wake up any blocked dequeue
                    Monitor.PulseAll(queue);
                }
            }
        }

        public T Dequeue()
        {
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    Monitor.Wait(queue);
                }
                T item = queue.Dequeue();
                // Producers can only be waiting while the queue is full, so they are woken when a
                // removal leaves maxSize - 1 items, for example 9 of 10.
                if (queue.Count == maxSize - 1)
                {
                    // wake up any blocked enqueue
                    Monitor.PulseAll(queue);
                }
                return item;
            }
        }

        public bool TryDequeue(out T value)
        {
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    if (_closing)
                    {
                        value = default(T);
                        return false;
                    }
                    Monitor.Wait(queue);
                }
                value = queue.Dequeue();
                if (queue.Count == maxSize - 1)
                {
                    // wake up any blocked enqueue
                    Monitor.PulseAll(queue);
                }
                return true;
            }
        }

        public void Close()
        {
            lock (queue)
            {
                _closing = true;
                Monitor.PulseAll(queue);
            }
        }
    }
}
