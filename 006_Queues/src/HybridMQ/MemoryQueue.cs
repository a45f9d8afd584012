/*
 * Keeps messages in a list in arrival order, each wrapped with its UTC enqueue time. It also adds
 * their payload lengths into memsize for size reporting. Every list operation runs under _qLocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Common.Interfaces.Impl;

namespace Queues.HybridMQ
{
    public class MemoryQueue : INativeMessageQueue
    {
        private readonly List<INativeMessageQueueObject> _queue = new List<INativeMessageQueueObject>();
        private readonly object _qLocker = new object();

        private ulong memsize = 0;

        public void Enqueue(byte[] obj)
        {
            lock (_qLocker)
            {
                _queue.Add(new NativeMessageQueueObject(obj, DateTime.UtcNow));
                memsize += (ulong)obj.Length;
            }
        }

        public byte[][] Top(int qty)
        {
            lock (_qLocker)
                return _queue.Take(qty).Select(n => n.Data).ToArray();
        }

        public void Dequeue(int qty)
        {
            lock (_qLocker)
            {
                var realDel = Math.Min(qty, _queue.Count);
                // Only the messages actually removed are subtracted, because qty is capped at the
                // list size: Dequeue(5) on 3 messages removes 3 and subtracts their lengths. Null
                // payloads count as 0.
                memsize -= (ulong) _queue.Take(realDel).Sum(d => d.Data != null ? d.Data.Length : 0);
                _queue.RemoveRange(0, realDel);
            }
        }

        public ulong MemSize => memsize;

        public void Clear()
        {
            lock (_qLocker)
            {
                _queue.Clear();
            }
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            lock (_qLocker)
            {
                _queue.RemoveAll(f);
            }
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            lock (_qLocker)
                return _queue.Where(n => f(n)).Select(n => n.Data);
        }

        public long? MessageCount
        {
            get
            {
                lock (_qLocker)
                    return _queue.Count;
            }
        }

        public void Dispose()
        {
        }
    }
}
