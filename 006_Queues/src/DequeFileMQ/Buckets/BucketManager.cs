using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Interfaces;
using Queues.Common;

namespace Queues.DequeFileMQ.Buckets
{
    /// <summary>
    /// Очередь из файлов-корзин &lt;номер&gt;.bucket в папке очереди: запись идёт в последнюю
    /// корзину (новая начинается, когда последняя больше 16 Мб), чтение из первой; прочитанная
    /// корзина удаляется.
    /// </summary>
    public class BucketManager : IDisposable
    {
        private const long MaxBucketSize = 16 * 1024 * 1024;
        private const string Ext = ".bucket";

        private readonly string _folder;
        private readonly List<Bucket> _buckets = new List<Bucket>();
        private readonly object _sync = new object();

        public BucketManager(string folder)
        {
            _folder = folder;
            long n;
            var numbers = Directory.GetFiles(folder, "*" + Ext)
                .Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f), out n) ? n : -1)
                .Where(x => x >= 0).OrderBy(x => x);
            foreach (var number in numbers)
                _buckets.Add(new Bucket(_folder, number));
            if (_buckets.Count == 0)
                _buckets.Add(new Bucket(_folder, 0));
        }

        public long? MsgQty
        {
            get
            {
                lock (_sync)
                    return _buckets.Sum(b => b.Info.MsgQty);
            }
        }

        public void Enqueue(byte[] data)
        {
            lock (_sync)
            {
                var last = _buckets[_buckets.Count - 1];
                if (last.Queue.Size > MaxBucketSize)
                {
                    last = new Bucket(_folder, last.Number + 1);
                    _buckets.Add(last);
                }
                last.Queue.Enqueue(data);
            }
        }

        public byte[][] Top(int qty)
        {
            var result = new List<byte[]>();
            lock (_sync)
                foreach (var b in _buckets)
                {
                    if (result.Count >= qty) break;
                    result.AddRange(b.Queue.Top(qty - result.Count));
                }
            return result.ToArray();
        }

        public void Dequeue(int qty)
        {
            lock (_sync)
                while (qty > 0)
                {
                    var first = _buckets[0];
                    var n = (int)Math.Min(qty, first.Info.MsgQty);
                    first.Queue.Dequeue(n);
                    qty -= n;
                    if (_buckets.Count == 1)
                        break;
                    if (first.Info.MsgQty == 0)
                    {
                        first.Delete();
                        _buckets.RemoveAt(0);
                    }
                }
        }

        public void Clear()
        {
            lock (_sync)
            {
                foreach (var b in _buckets.Skip(1))
                    b.Delete();
                _buckets.RemoveRange(1, _buckets.Count - 1);
                _buckets[0].Queue.Clear();
            }
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            lock (_sync)
                foreach (var b in _buckets)
                    b.Queue.Clear(f);
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            lock (_sync)
                return _buckets.SelectMany(b => b.Queue.Select(f)).ToList();
        }

        public void Dispose()
        {
            lock (_sync)
                foreach (var b in _buckets)
                    b.Dispose();
        }

        private sealed class Bucket : IDisposable
        {
            private readonly string _path;
            private readonly FileStream _stream;

            public long Number { get; private set; }
            public QueueInfo Info { get; private set; }
            public SimpleBucket Queue { get; private set; }

            public Bucket(string folder, long number)
            {
                Number = number;
                _path = Path.Combine(folder, number + Ext);
                _stream = File.Open(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                var reader = new BinaryReader(_stream);
                var writer = new BinaryWriter(_stream);
                Info = new QueueInfo(_stream, reader, writer);
                Info.Check();
                Queue = new SimpleBucket(_stream, Info, new MessageField(_stream, reader, writer));
            }

            public void Delete()
            {
                Dispose();
                File.Delete(_path);
            }

            public void Dispose()
            {
                _stream.Dispose();
            }
        }
    }
}
