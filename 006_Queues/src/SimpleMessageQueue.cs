/*
 * Wraps a Queue<byte[]> behind one lock, keeping the name only for ToString. The predicate methods
 * wrap each payload in a NativeMessageQueueObject stamped with the current time rather than the
 * enqueue time, since no time is stored.
 */
using System;
using System.Collections.Generic;
using Common.Interfaces;
using Common.Interfaces.Impl;

namespace Queues
{
    public class SimpleMessageQueue : INativeMessageQueue
    {
        private readonly string _name;

        public SimpleMessageQueue(string name)
        {
            _name = name;
        }

        private Queue<byte[]> _q = new Queue<byte[]>();
        private readonly object _qLocker = new object();

        public void Enqueue(byte[] obj)
        {
            lock (_qLocker)
                _q.Enqueue(obj);
        }

        public byte[][] Top(int qty)
        {
            int i = 0;
            var r = new List<byte[]>();

            lock (_qLocker)
                foreach (var d in _q)
                {
                    r.Add(d);
                    i++;
                    // The count is checked only after adding, so a qty of 0 or less returns every
                    // queued message.
                    if (i == qty) break;
                }
            return r.ToArray();
        }

        public void Dequeue(int qty)
        {
            lock (_qLocker)
            {
                // Queue.Dequeue throws InvalidOperationException once the queue is empty. Asking
                // for more messages than are queued therefore removes them all and then throws.
                for (int j = 0; j < qty; j++)
                    _q.Dequeue();
            }
        }

        public void Clear()
        {
            lock (_qLocker)
            {
                _q.Clear();
            }
        }

        public void Dispose()
        {
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            lock (_qLocker)
            {
                // Unlike MemoryQueue.Clear(f), which removes matches, this keeps the messages the
                // predicate accepts and drops the rest, rebuilding the queue in its original
                // order.
                var nq = new Queue<byte[]>();
                foreach (var i in _q)
                {
                    if (f(new NativeMessageQueueObject(i, DateTime.UtcNow)))
                        nq.Enqueue(i);
                }

                _q = nq;
            }
        }

        public bool IsClearableByPredicate { get { return true; } }
        public long? MessageCount
        {
            get
            {
                lock (_qLocker)
                    return _q.Count;
            }
        }

        public override string ToString()
        {
            return _name;
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            // The matches are copied into a list while the lock is held, so the caller gets a
            // snapshot.
            IList<byte[]> result = new List<byte[]>();
            lock (_qLocker)
                foreach (var i in _q)
                    if (f(new NativeMessageQueueObject(i, DateTime.UtcNow)))                    
                        result.Add(i);            

            return result;
        }
    }
}
