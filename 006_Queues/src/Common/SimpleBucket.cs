using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Interfaces;

namespace Queues.Common
{
    /// <summary>
    /// Очередь в одном файле: сообщения пишутся в конец, читаются с индекса чтения.
    /// Заголовок сохраняется после каждого изменения, поэтому очередь переживает перезапуск.
    /// </summary>
    public class SimpleBucket
    {
        private const long MinPackSize = 16 * 1024 * 1024;

        private readonly Stream _stream;
        private readonly QueueInfo _qi;
        private readonly MessageField _mf;

        public SimpleBucket(Stream stream, QueueInfo qi, MessageField mf)
        {
            _stream = stream;
            _qi = qi;
            _mf = mf;
        }

        /// <summary>
        /// Прочитанная часть занимает больше 80% файла и больше 16 Мб.
        /// </summary>
        public bool NeedPack
        {
            get { return _qi.ReadIdx > MinPackSize && _qi.ReadIdx > 0.8 * _qi.WriteIdx; }
        }

        public long Size
        {
            get { return _qi.WriteIdx; }
        }

        public void Enqueue(byte[] data)
        {
            _qi.WriteIdx += _mf.Write(_qi.WriteIdx, data, DateTime.UtcNow);
            _qi.MsgQty++;
            _qi.Save();
            _stream.Flush();
        }

        public byte[][] Top(int qty)
        {
            return ReadAll(qty).Select(o => o.Data).ToArray();
        }

        /// <summary>
        /// Удаляет не больше qty сообщений с головы; опустевшая очередь усекает файл.
        /// </summary>
        public void Dequeue(int qty)
        {
            var pos = _qi.ReadIdx;
            var n = Math.Min(qty, _qi.MsgQty);
            for (var i = 0; i < n; i++)
                pos += _mf.Size(pos);
            _qi.ReadIdx = pos;
            _qi.MsgQty -= n;
            if (_qi.MsgQty <= 0)
                _qi.Reset();
            else
                _qi.Save();
            _stream.Flush();
        }

        public void Clear()
        {
            _qi.Reset();
            _stream.Flush();
        }

        /// <summary>
        /// Удаляет подходящие сообщения, как MemoryQueue.Clear(f); остальные переписываются в начало файла.
        /// </summary>
        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            var rest = ReadAll(int.MaxValue).Where(o => !f(o)).ToList();
            _qi.Reset();
            foreach (var o in rest)
                _qi.WriteIdx += _mf.Write(_qi.WriteIdx, o.Data, o.AddedTime);
            _qi.MsgQty = rest.Count;
            _qi.Save();
            _stream.Flush();
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            return ReadAll(int.MaxValue).Where(o => f(o)).Select(o => o.Data).ToList();
        }

        private List<INativeMessageQueueObject> ReadAll(long qty)
        {
            var result = new List<INativeMessageQueueObject>();
            var pos = _qi.ReadIdx;
            for (long i = 0; i < Math.Min(qty, _qi.MsgQty); i++)
                result.Add(_mf.Read(ref pos));
            return result;
        }
    }
}
