/*
 * Keeps a queue in a '<name>.queue' file and hands the record layout to QueueInfo, MessageField
 * and SimpleBucket. These three share one stream with a single BinaryReader and BinaryWriter.
 * SetFolder opens or creates the file, builds the helpers in order, and runs _qi.Check before
 * SimpleBucket is created. Each queue operation takes _sync before touching the bucket. Failures
 * in Top, Dequeue and Clear are logged and swallowed, with Top then returning null. Enqueue logs
 * and rethrows, and the predicate methods pass exceptions on unlogged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Common.Interfaces;

using log4net;

using Queues.Common;

namespace Queues.PlainFileMQ
{
    public class PlainFileMessageQueue : INativeMessageQueue
    {
        private QueueInfo _qi;
        private MessageField _mf;
        private Stream _stream;
        private BinaryReader _reader;
        private BinaryWriter _writer;
        private SimpleBucket _simpleBucket;
        private readonly ILog _log;
        private const string EXT = ".queue";

        /// <summary>
        /// Netto is the span between the write and read offsets, and brutto is the whole file
        /// length. For example, read 400 and write 1000 in a 1000-byte file gives 600 of 1000.
        /// </summary>
        public long FileNettoSize => _qi.WriteIdx - _qi.ReadIdx;
        public long FileBruttoSize => _stream.Length;

        private void SetFolder(string qName)
        {
            _log.InfoFormat("открывается файл '{0}'", qName);
            if (File.Exists(qName))
            {
                _log.Info("файл очереди найден");
                _stream = File.Open(qName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            else
            {
                _log.Info("файл очереди не найден, будет создан");
                _stream = File.Open(qName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            }

            _stream.Flush();
            _reader = new BinaryReader(_stream);
            _writer = new BinaryWriter(_stream);

            _qi = new QueueInfo(_stream, _reader, _writer);
            _mf = new MessageField(_stream, _reader, _writer);
            _qi.Check();

            _simpleBucket = new SimpleBucket(_stream, _qi, _mf);
        }

        /// <summary>
        /// Packing reclaims consumed space before the append. Errors are logged and rethrown to the
        /// caller.
        /// </summary>
        public void Enqueue(byte[] data)
        {
            // The pack check and the append run under the same lock, so no other locked operation
            // can run between them.
            try
            {
                lock (_sync)
                {
                    if (_simpleBucket.NeedPack)
                    {
                        _log.Info("упаковка");
                        _qi.Pack();
                    }

                    _simpleBucket.Enqueue(data);
                }
            }
            catch (Exception e)
            {
                _log.Error("ошибка при добавлении", e);
                throw;
            }
        }

        private static string GetStoragePath()
        {
            // Assembly.Location is empty for an assembly loaded from bytes. The fallback "Storage"
            // is then resolved against the current directory.
            var codeBase = Assembly.GetAssembly(typeof(PlainFileMessageQueue)).Location;            
            if (!string.IsNullOrEmpty(codeBase))
                return Path.Combine(Path.GetDirectoryName(codeBase), "Storage");
            return "Storage";
        }

        public static bool IsValidQueue(string name)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);
            // Only the Storage folder beside the assembly is tested, so a queue created with the
            // two-argument constructor under another root is not found here.
            return File.Exists(Path.Combine(folderName, name) + EXT);
        }

        private readonly object _sync = new object();

        public PlainFileMessageQueue(string name)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);
            // The logger is named after the queue, so each queue's log entries carry their own
            // logger name.
            _log = LogManager.GetLogger(name);
            FilePath = Path.Combine(folderName, name) + EXT;
            SetFolder(FilePath);
        }

        public PlainFileMessageQueue(string name, string path)
        {
            // Here Storage is placed under the given root instead of beside the assembly.
            var folderName = Path.Combine(path, "Storage");
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);
            _log = LogManager.GetLogger(name);
            FilePath = Path.Combine(folderName, name) + EXT;
            SetFolder(FilePath);
        }

        public string FilePath { get; private set; }

        public byte[][] Top(int qty)
        {
            try
            {
                lock (_sync)
                {
                    return _simpleBucket.Top(qty);
                }
            }
            catch (Exception e)
            {
                _log.Error("ошибка при извлечении верхних элементов", e);
            }

            // Reached only when the bucket threw, and the error has already been logged.
            return null;
        }

        public void Dequeue(int qty)
        {
            try
            {
                lock (_sync)
                {
                    _simpleBucket.Dequeue(qty);
                }
            }
            catch (Exception e)
            {
                _log.Error("ошибка при удалении элементов", e);
            }
        }

        public void Clear()
        {
            try
            {
                _log.Info("очистка");
                lock (_sync)
                {
                    _simpleBucket.Clear();
                }
            }
            catch (Exception e)
            {
                _log.Error("ошибка при  очистике", e);
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
            _writer.Dispose();
            _reader.Dispose();
            _qi.Dispose();
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            lock (_sync)
                _simpleBucket.Clear(f);
        }

        public long? MessageCount
        {
            get
            {
                lock (_sync)
                {
                    // The count comes from QueueInfo, read under the same lock as the writes.
                    return _qi.MsgQty;
                }
            }
        }

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            lock (_sync)
                return _simpleBucket.Select(f);
        }
    }
}
