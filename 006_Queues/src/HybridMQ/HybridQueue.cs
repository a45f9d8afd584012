/*
 * Presents a memory queue and a plain-file queue as one FIFO queue, spilling memory to the file
 * once messages have waited too long. The state decides where writes go: ReadFile and Memory send
 * new messages to memory, while WriteFile sends them to the file. The file holds the older
 * messages, so Top and Dequeue consume it before memory. Each Enqueue calls CheckState, and any
 * Dequeue resets the wait stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces;
using Queues.PlainFileMQ;

namespace Queues.HybridMQ
{
    public sealed class HybridQueue : INativeMessageQueue
    {
        private readonly INativeMessageQueue _fileQueue;
        private readonly INativeMessageQueue _memoryQueue;

        /// <summary>
        /// This is how long, in milliseconds, the first unread write may wait before CheckState
        /// spills memory to the file. 300000 ms is five minutes.
        /// </summary>
        private const int SaveTimeout = 300000;
        /// <summary>
        /// Holds the time of the first Enqueue since the last Dequeue. While it is null, CheckState
        /// never switches state.
        /// </summary>
        private DateTime? _firstWriteTime;

        private EHybridState _state;

        private readonly object _locker = new object();

        public HybridQueue(string name)
        {
            _fileQueue = new PlainFileMessageQueue(name);
            _memoryQueue = new MemoryQueue();
            _state = EHybridState.ReadFile;
        }

        public void Enqueue(byte[] obj)
        {
            lock (_locker)
            {
                if (_state != EHybridState.WriteFile)
                    _memoryQueue.Enqueue(obj);
                else _fileQueue.Enqueue(obj);

                if (_firstWriteTime.HasValue == false)
                    _firstWriteTime = DateTime.UtcNow;
            }
            CheckState();
        }

        public byte[][] Top(int qty)
        {
            var result = new List<byte[]>();

            lock (_locker)
            {
                if (_state != EHybridState.Memory)
                    result.AddRange(_fileQueue.Top(qty));
                // In WriteFile state every message sits in the file, so memory is not read.
                // Otherwise memory tops up what the file lacked; for example, qty 10 with 4 file
                // messages asks memory for 6.
                if (result.Count < qty && (_state == EHybridState.ReadFile || _state == EHybridState.Memory))
                    result.AddRange(_memoryQueue.Top(qty - result.Count));
            }
            return result.ToArray();
        }

        public void Dequeue(int qty)
        {
            lock (_locker)
            {
                if (_state == EHybridState.Memory)
                {
                    _memoryQueue.Dequeue(qty);
                    _firstWriteTime = null;
                    return;
                }
                // Any Dequeue outside Memory state ends WriteFile, so later writes go back to
                // memory. If the file holds fewer than qty messages, memory gives up the shortfall
                // and the state drops to Memory. For example, qty 10 with 4 in the file removes 6
                // from memory before the file is asked to drop 10.
                _state = EHybridState.ReadFile;

                var fileTop = _fileQueue.Top(qty);
                if (fileTop.Length < qty)
                {
                    _memoryQueue.Dequeue(qty - fileTop.Length);
                    _state = EHybridState.Memory;
                }

                _fileQueue.Dequeue(qty);
                _firstWriteTime = null;
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                _memoryQueue.Clear();
                _fileQueue.Clear();
            }
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            lock (_locker)
            {
                _memoryQueue.Clear(f);
                _fileQueue.Clear(f);
            }
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            lock (_locker)
            {
                var result = new List<byte[]>();

                result.AddRange(_fileQueue.Select(f));
                result.AddRange(_memoryQueue.Select(f));
                return result;
            }
        }

        public long? MessageCount
        {
            get
            {
                lock (_locker)
                    return _fileQueue.MessageCount.GetValueOrDefault() + _memoryQueue.MessageCount.GetValueOrDefault();
            }
        }

        private void CheckState()
        {
            if (_state == EHybridState.WriteFile)
                return;
            // Time is measured from the first write since the last Dequeue, so regular reading
            // keeps messages in memory. The loop moves memory messages one at a time in order,
            // enqueuing each in the file before removing it from memory.
            var delay = _firstWriteTime.HasValue ? DateTime.UtcNow.Subtract(_firstWriteTime.Value).TotalMilliseconds : 0.0;
            if (_firstWriteTime.HasValue && delay > SaveTimeout)
            {
                lock (_locker)
                {
                    _state = EHybridState.WriteFile;
                    while (true)
                    {
                        var t = _memoryQueue.Top(1);
                        if (!t.Any()) break;
                        _fileQueue.Enqueue(t[0]);
                        _memoryQueue.Dequeue(1);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the byte total kept by the memory store. The cast holds because the constructor
        /// always creates a MemoryQueue.
        /// </summary>
        public ulong MemQueueSize => ((MemoryQueue)_memoryQueue).MemSize;

        public void Dispose()
        {
            _memoryQueue.Dispose();
            _fileQueue.Dispose();
        }

        public static bool IsValidQueue(string name)
        {
            return PlainFileMessageQueue.IsValidQueue((name));
        }


        public override string ToString()
        {
            return string.Format("Размер очереди в памяти {0} ({2}), размер очереди в файле {1} ({4:N0}). Режим: {3}", _memoryQueue.MessageCount, _fileQueue.MessageCount,
                (_memoryQueue as MemoryQueue)?.MemSize.ToString("N0") ?? "--", _state.ToString(), (_fileQueue as PlainFileMessageQueue) != null ? 
                    ((PlainFileMessageQueue)_fileQueue).FileNettoSize.ToString("N0") + "/" + ((PlainFileMessageQueue)_fileQueue).FileBruttoSize.ToString("N0")
                :"--");
        }
    }
}
