/*
 * Stores a queue in one file: a 12-byte header (an int marker and a long read offset), then
 * records, each an int length followed by a payload encoded by Crypt. _readIdx marks the first
 * unread record and _writeIdx the end of data. Push appends at _writeIdx, while Pop advances
 * _readIdx and writes it back into the header, so a reopened file resumes where reading stopped.
 * Pack moves the unread tail to the front once consumed space grows large. Restore looks for a
 * record chain ending exactly at the file end and copies it into a fresh queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Common.Interfaces;

namespace Queues.Old
{
    public class OldFileMessageQueue : INativeMessageQueue
    {
        private string _path = "";
        private Stream _f;
        private long _readIdx;
        private long _writeIdx;
        /// <summary>
        /// This marker is written at offset 0 whenever the header is rebuilt, and it is compared on
        /// open.
        /// </summary>
        private const int _unique = 456124756;
        /// <summary>
        /// Together with the 0.8 ratio, this sets the minimum number of consumed bytes before Pack
        /// runs, so small files are never compacted.
        /// </summary>
        private readonly int _maxUnusedBuf = 1024 * 1024 * 16; // 16Мб
        private readonly int _copyBufLen = 1024 * 1024 * 16;
        /// <summary>
        /// XORs each byte with the low 8 bits of its index, working in place, so applying it twice
        /// restores the input; byte 300 is XOR-ed with 44. Push applies it to the caller's own
        /// array, while Top applies it to fresh copies.
        /// </summary>
        private void Crypt(byte[] arr)
        {
            if (arr == null)
                throw new ArgumentNullException("in crypt arr is null");
            for (var i = 0; i < arr.Length; i++)
            {
                arr[i] = (byte)(arr[i] ^ (i & 0xFF));
            }
        }
        /// <summary>
        /// An existing file without the marker is reset to an empty header, which makes its old
        /// content unreachable. Any error closes the file and is thrown to the caller.
        /// </summary>
        private void SetFolder(string qName)
        {
            _path = qName;
            try
            {
                byte[] tmp = new byte[sizeof(long)];
                if (File.Exists(qName))
                {
                    _f = File.Open(qName, FileMode.Open,
                                            FileAccess.ReadWrite, FileShare.Read);
                    _f.Read(tmp, 0, sizeof(int));
                    if (BitConverter.ToInt32(tmp, 0) == _unique)
                    {
                        _f.Read(tmp, 0, sizeof(long));
                        _readIdx = BitConverter.ToInt64(tmp, 0);
                        // The end of data is not stored in the header; it is taken as the current
                        // file length.
                        _writeIdx = _f.Length;
                    }
                    else
                    {
                        _f.Position = 0;
                        _readIdx = _writeIdx = sizeof(int) + sizeof(long);
                        _f.Write(BitConverter.GetBytes(_unique), 0, sizeof(int));
                        _f.Write(BitConverter.GetBytes(_readIdx), 0, sizeof(long));
                    }
                }
                else
                {
                    _f = File.Open(qName, FileMode.CreateNew,
                                   FileAccess.ReadWrite, FileShare.Read);
                    _readIdx = _writeIdx = sizeof(int) + sizeof(long);
                    _f.Write(BitConverter.GetBytes(_unique), 0, sizeof(int));
                    _f.Write(BitConverter.GetBytes(_readIdx), 0, sizeof(long));
                }
                _f.Flush();
            }
            catch (Exception)
            {
                _f?.Dispose();
                throw;
            }
        }

        // добавить в очередь
        private void Push(byte[] data)
        {
            try
            {
                lock (_sync)
                {
                    // надо упаковаться
                    if (_readIdx > _maxUnused * _writeIdx && _readIdx > _maxUnusedBuf)
                    {
                        Pack();
                    }
                    // а теперь пишем в очередь
                    Crypt(data);
                    _f.Position = _writeIdx;
                    _f.Write(BitConverter.GetBytes(data.Length), 0, sizeof(Int32));
                    _f.Write(data, 0, data.Length);
                    _f.Flush();
                    // The write index moves by the payload length plus its 4-byte prefix, so a
                    // 100-byte message advances it by 104.
                    _writeIdx += data.Length + sizeof(Int32);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // получить голову очереди
        private byte[] Pop()
        {
            try
            {
                lock (_sync)
                {
                    _f.Position = _readIdx;
                    byte[] tmp = new byte[sizeof(int)];
                    _f.Read(tmp, 0, sizeof(int));
                    int len = BitConverter.ToInt32(tmp, 0);
                    byte[] result = new byte[len];
                    // The read offset moves by the bytes actually read plus 4. It is stored at
                    // header offset 4 right away, so a restart does not replay the message.
                    _readIdx += _f.Read(result, 0, len) + sizeof(Int32);
                    _f.Position = sizeof(int);
                    _f.Write(BitConverter.GetBytes(_readIdx), 0, sizeof(long));
                    _f.Flush();
                    return result;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // а в очереди что-то есть?
        private bool HasValue => _readIdx < _writeIdx;

        private void Pack()
        {
            try
            {
                var buf = new byte[_copyBufLen];
                long srcIdx = _readIdx;
                long dstIdx = sizeof(int) + sizeof(long);
                int readedBytes;

                do
                {
                    // The destination always trails the source, so copying from low to high never
                    // overwrites bytes not yet read. A short read ends the loop because it means
                    // the file end was reached.
                    _f.Position = srcIdx;
                    readedBytes = _f.Read(buf, 0, _copyBufLen);
                    _f.Position = dstIdx;
                    _f.Write(buf, 0, readedBytes);
                    srcIdx += readedBytes;
                    dstIdx += readedBytes;
                } while (readedBytes >= _copyBufLen);
                // The unread data now starts right after the header. The header's read offset is
                // rewritten and the file is truncated to the new end.
                _readIdx = sizeof(long) + sizeof(int);
                _writeIdx = dstIdx;
                _f.Position = sizeof(int);
                _f.Write(BitConverter.GetBytes(_readIdx), 0, sizeof(long));
                _f.SetLength(_writeIdx);
                _f.Flush();
            }
            catch (Exception)
            {
                _f = null;
            }
        }

        private readonly object _sync = new object();

        private readonly double _maxUnused = 0.8;

        public OldFileMessageQueue(string folder)
        {
            var folderName = GetStoragePath();

            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);

            SetFolder(folderName + Path.DirectorySeparatorChar + folder + ".que");
        }

        public void Enqueue(byte[] packet)
        {
            Push(packet);
        }

        public void Enqueue(IEnumerable<byte[]> packets)
        {
            foreach (var p in packets)
            {
                Enqueue(p);
            }
        }

        public byte[][] Top(int qty)
        {
            var result = new List<byte[]>();
            lock (_sync)
            {
                long i = _readIdx;
                _f.Position = i;
                byte[] res = null;
                // Walks records from _readIdx without moving it, so repeated calls return the same
                // messages until Dequeue. Payloads are decoded into new arrays.
                while (i < _writeIdx && qty > 0)
                {
                    byte[] tmp = new byte[sizeof(int)];
                    _f.Read(tmp, 0, sizeof(int));
                    int len = BitConverter.ToInt32(tmp, 0);
                    res = new byte[len];
                    i += _f.Read(res, 0, len) + sizeof(Int32);
                    Crypt(res);
                    result.Add(res);
                    qty--;
                }

                return result.ToArray();
            }
        }

        public void Dequeue()
        {
            if (HasValue)
            {
                Pop();
            }
        }

        public void Dequeue(int qty)
        {
            try
            {
                // Pops one record at a time while any remain and discards each result. Exceptions
                // are swallowed, so this call never reports a failure.
                for (var i = 0; (i < qty) && HasValue; i++)
                {
                    Dequeue();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Clear()
        {
            try
            {
                lock (_sync)
                {
                    _f.Position = 0;
                    _readIdx = _writeIdx = sizeof(int) + sizeof(long);
                    _f.Write(BitConverter.GetBytes(_unique), 0, sizeof(int));
                    _f.Write(BitConverter.GetBytes(_readIdx), 0, sizeof(int));
                    _f.SetLength(_writeIdx);
                    _f.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _f.Close();
        }

        private static string GetStoragePath()
        {
            return Path.GetDirectoryName(Assembly.GetAssembly(typeof(OldFileMessageQueue)).Location) + Path.DirectorySeparatorChar + "Storage";
        }

        public static bool IsValidQueue(string name)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);
            // A queue of this format is a '<name>.que' file in the Storage folder beside the
            // assembly. The folder is created even when only checking.
            return File.Exists(folderName + Path.DirectorySeparatorChar + name + ".que");
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This format does not track a message count, so null is reported.
        /// </summary>
        public long? MessageCount => null;

        /// <summary>
        /// Restore, Go and GoEnd share lst and end. Restore sets end to the file length before Go
        /// runs, and Go leaves the offsets of the chain it found in lst.
        /// </summary>
        private List<long> lst;
        private long end;

        private List<long> GoEnd(long st)
        {
            // Follows length prefixes from st. A length of zero or less, or a chain that passes
            // end, rejects st. For example, with end 30, a record at 12 of length 14 leads to 30
            // and yields [12].
            var lstL = new List<long>();
            while (st < end)
            {
                _f.Position = st;
                var tmp = new byte[sizeof(int)];
                _f.Read(tmp, 0, sizeof(int));
                var len = BitConverter.ToInt32(tmp, 0);
                if (len <= 0) return null;
                lstL.Add(st);
                st += len + sizeof(int);
            }

            return st == end ? lstL : null;
        }

        private bool Go(long st)
        {
            Console.WriteLine("deug:full length is {0}", end);
            Console.WriteLine("debug:start search from {0}", st);
            // Tries each start offset in turn and keeps the first whose chain lands exactly on
            // end. At i == end GoEnd returns an empty list, so the scan succeeds with no records
            // when nothing earlier fits.
            for (var i = st; i <= end; i++)
            {
                if ((lst = GoEnd(i)) != null)
                {
                    Console.WriteLine("debug:new start at {0}", i);
                    return true;
                }
            }

            return false;
        }

        public bool Restore(string url)
        {
            lst = new List<long>();

            end = _f.Length;
            // The search starts at the stored read offset, and never inside the 12-byte header.
            if (Go(Math.Max(_readIdx, sizeof(int) + sizeof(long))))
            {
                // The new queue is cleared first so it holds only the recovered records. Each
                // record is decoded here and encoded again by the new queue's Enqueue, so the copy
                // keeps the same layout.
                var nw = new OldFileMessageQueue(url);
                nw.Clear();
                foreach (var l in lst)
                {
                    _f.Position = l;
                    var tmp = new byte[sizeof(int)];
                    _f.Read(tmp, 0, sizeof(int));
                    var len = BitConverter.ToInt32(tmp, 0);
                    var d = new byte[len];
                    _f.Read(d, 0, len);
                    Crypt(d);
                    nw.Enqueue(d);
                }

                nw.Dispose();
                return true;
            }

            return false;
        }

    }
}
