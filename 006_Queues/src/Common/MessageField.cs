using System;
using System.IO;
using Common.Interfaces;
using Common.Interfaces.Impl;

namespace Queues.Common
{
    /// <summary>
    /// Запись сообщения в файле: длина (4), время добавления в тиках UTC (8), данные.
    /// </summary>
    public class MessageField
    {
        public const int FieldHeaderSize = sizeof(int) + sizeof(long);

        private readonly Stream _stream;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public MessageField(Stream stream, BinaryReader reader, BinaryWriter writer)
        {
            _stream = stream;
            _reader = reader;
            _writer = writer;
        }

        /// <summary>
        /// Пишет сообщение с позиции position и возвращает размер записи.
        /// </summary>
        public long Write(long position, byte[] data, DateTime addedTime)
        {
            _stream.Position = position;
            _writer.Write(data.Length);
            _writer.Write(addedTime.Ticks);
            _writer.Write(data);
            return FieldHeaderSize + data.Length;
        }

        /// <summary>
        /// Читает сообщение с позиции position и сдвигает её на следующую запись.
        /// </summary>
        public INativeMessageQueueObject Read(ref long position)
        {
            _stream.Position = position;
            var len = _reader.ReadInt32();
            var added = new DateTime(_reader.ReadInt64(), DateTimeKind.Utc);
            var data = _reader.ReadBytes(len);
            if (data.Length != len)
                throw new EndOfStreamException("запись сообщения обрезана");
            position += FieldHeaderSize + len;
            return new NativeMessageQueueObject(data, added);
        }

        /// <summary>
        /// Размер записи с позиции position, без чтения данных.
        /// </summary>
        public long Size(long position)
        {
            _stream.Position = position;
            return FieldHeaderSize + _reader.ReadInt32();
        }
    }
}
