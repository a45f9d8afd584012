using System;
using System.IO;

namespace Queues.Common
{
    /// <summary>
    /// Заголовок файла очереди: маркер, индекс чтения, индекс записи и число сообщений.
    /// </summary>
    public class QueueInfo : IDisposable
    {
        private const int Marker = 0x51554531;

        /// <summary>
        /// Размер заголовка: маркер (4) и три числа по 8 байт
        /// </summary>
        public const long HeaderSize = sizeof(int) + 3 * sizeof(long);

        private readonly Stream _stream;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public long ReadIdx { get; set; }
        public long WriteIdx { get; set; }
        public long MsgQty { get; set; }

        public QueueInfo(Stream stream, BinaryReader reader, BinaryWriter writer)
        {
            _stream = stream;
            _reader = reader;
            _writer = writer;
        }

        /// <summary>
        /// Читает заголовок; файл без заголовка или с неверными индексами начинается заново пустым.
        /// </summary>
        public void Check()
        {
            if (_stream.Length >= HeaderSize)
            {
                _stream.Position = 0;
                if (_reader.ReadInt32() == Marker)
                {
                    ReadIdx = _reader.ReadInt64();
                    WriteIdx = _reader.ReadInt64();
                    MsgQty = _reader.ReadInt64();
                    if (HeaderSize <= ReadIdx && ReadIdx <= WriteIdx && WriteIdx <= _stream.Length && MsgQty >= 0)
                        return;
                }
            }
            Reset();
        }

        /// <summary>
        /// Пустая очередь: индексы сразу за заголовком, файл усечён.
        /// </summary>
        public void Reset()
        {
            ReadIdx = WriteIdx = HeaderSize;
            MsgQty = 0;
            _stream.SetLength(HeaderSize);
            Save();
        }

        public void Save()
        {
            _stream.Position = 0;
            _writer.Write(Marker);
            _writer.Write(ReadIdx);
            _writer.Write(WriteIdx);
            _writer.Write(MsgQty);
            _writer.Flush();
        }

        /// <summary>
        /// Переносит непрочитанную часть сразу за заголовок и усекает файл.
        /// </summary>
        public void Pack()
        {
            var buf = new byte[1024 * 1024];
            long src = ReadIdx, dst = HeaderSize;
            while (src < WriteIdx)
            {
                _stream.Position = src;
                var read = _stream.Read(buf, 0, (int)Math.Min(buf.Length, WriteIdx - src));
                if (read <= 0) break;
                _stream.Position = dst;
                _stream.Write(buf, 0, read);
                src += read;
                dst += read;
            }
            ReadIdx = HeaderSize;
            WriteIdx = dst;
            _stream.SetLength(WriteIdx);
            Save();
        }

        /// <summary>
        /// Поток, читатель и писатель принадлежат владельцу очереди и закрываются им.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
