/*
 * Wraps another decorator, running it first and then gzip-compressing its output behind a 4-byte
 * length prefix; Undecorate undoes both steps in reverse order.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace Common.Decorators
{
    public class ZipDecorator : IDataDecorator
    {
        private readonly IDataDecorator _base;


        public ZipDecorator(IDataDecorator baseDecorator)
        {
            _base = baseDecorator;
        }

        public byte[] Decorate(byte[] buffer)
        {
            // The inner decorator runs before compression, and Undecorate decompresses before
            // calling it, so the two methods mirror each other.
            buffer = _base.Decorate(buffer);

            var ms = new MemoryStream();
            // leaveOpen is true so ms stays readable after the gzip stream is disposed, which is
            // what flushes the final compressed block.
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }
            ms.Position = 0;
            var compressedBuffer = new byte[ms.Length];
            ms.Read(compressedBuffer, 0, compressedBuffer.Length);
            // The layout is the uncompressed length in bytes 0-3, in BitConverter's machine byte
            // order, followed by the gzip data. For example, 100 input bytes compressing to 40
            // give a 44-byte result that starts with 100.
            var ret = new byte[compressedBuffer.Length + 4];
            Buffer.BlockCopy(compressedBuffer, 0, ret, 4, compressedBuffer.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, ret, 0, 4);
            return ret;
        }

        public byte[] Undecorate(byte[] gzBuffer)
        {
            using (var ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int total = 0, read;
                    // A single Read may return fewer bytes than asked. The loop ends at the stored
                    // length or at end of stream, and any unfilled tail stays zero.
                    while (total < buffer.Length && (read = zip.Read(buffer, total, buffer.Length - total)) > 0)
                        total += read;
                }
                return _base.Undecorate(buffer);
            }
        }
    }
}
