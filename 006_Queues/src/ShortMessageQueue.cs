/*
 * Keeps at most QueueCapacity messages in memory and discards the oldest when a new one pushes the
 * count over. Predicate clearing does nothing and Select always returns an empty array, so only
 * plain FIFO use has an effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Interfaces;

namespace Queues
{
    public class ShortMessageQueue : INativeMessageQueue
    {
        public int QueueCapacity { get; private set; }

        private readonly List<byte[]> _queue = new List<byte[]>();
        private readonly object _qLocker = new object();

        public ShortMessageQueue(int queueCapacity)
        {
            QueueCapacity = queueCapacity;
        }

        public void Dispose()
        {
        }

        public void Enqueue(byte[] obj)
        {
            lock (_qLocker)
            {
                _queue.Add(obj);
                // Trims from the front after adding: with capacity 3 and 3 queued, a fourth
                // Enqueue removes the oldest. A capacity of 0 or less empties the queue on every
                // Enqueue.
                if (_queue.Count > QueueCapacity)
                    Remove(_queue.Count - QueueCapacity);
            }
        }

        public byte[][] Top(int qty)
        {
            lock (_qLocker)
                return _queue.Take(qty).ToArray();
        }

        public void Dequeue(int qty)
        {
            lock (_qLocker)
            {
                Remove(qty);
            }
        }

        private void Remove(int count)
        {
            // Monitor allows the lock to be re-entered when this is called from Enqueue or
            // Dequeue. Removal stops early once the list is empty.
            lock (_qLocker)
            {
                while (count > 0)
                {
                    if (_queue.Any() == false)
                        return;
                    _queue.RemoveAt(0);
                    count--;
                }
            }
        }

        public void Clear()
        {
            lock (_qLocker)
            {
                _queue.Clear();
            }
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            return new byte[0][];
        }

        public long? MessageCount => _queue.Count;
    }
}
