/*
 * Exposes the queue interface over a per-queue directory and hands every operation straight to a
 * BucketManager built for that directory. Both constructors first make sure a "Storage" folder
 * beside the assembly file exists, then a subfolder named after the queue, and only then create
 * the manager, so the folder is in place before the manager sees it. IsValidQueue uses the same
 * path rule, so a queue counts as present exactly when that subfolder exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Common.Interfaces;
using Queues.DequeFileMQ.Buckets;

namespace Queues.DequeFileMQ
{
    public class DequeFileMessageQueue : INativeMessageQueue
    {
        /// <summary>
        /// Holds all queue state. Every public member forwards to it, so both constructors set it
        /// before any other member can be called.
        /// </summary>
        private BucketManager _bm;

        private void SetFolder(string qName)
        {
            _bm = new BucketManager(qName);
        }


        public DequeFileMessageQueue(string name)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);

            var path = folderName + Path.DirectorySeparatorChar + name;
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            SetFolder(path);
        }

        private static string GetStoragePath()
        {
            return Path.GetDirectoryName(Assembly.GetAssembly(typeof(DequeFileMessageQueue)).Location) + Path.DirectorySeparatorChar + "Storage";
        }

        public static bool IsValidQueue(string name)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);
            // Only the existence of the queue subfolder is tested. The Storage folder itself is
            // created as a side effect, even when the answer is false.
            return Directory.Exists(folderName + Path.DirectorySeparatorChar + name);
        }

        public DequeFileMessageQueue(string name, string path)
        {
            var folderName = GetStoragePath();
            if (!Directory.Exists(folderName))
                Directory.CreateDirectory(folderName);

            path = folderName + Path.DirectorySeparatorChar + name;

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            SetFolder(path);
        }

        public void Dispose()
        {
            _bm.Dispose();
        }

        public void Dequeue(int qty)
        {
            _bm.Dequeue(qty);            
        }

        public void Clear()
        {
            _bm.Clear();
        }

        public void Enqueue(byte[] obj)
        {
            _bm.Enqueue(obj);
        }

        byte[][] INativeMessageQueue.Top(int qty)
        {
            return _bm.Top(qty);
        }

        public void Clear(Predicate<INativeMessageQueueObject> f)
        {
            _bm.Clear(f);
        }

        public bool IsClearableByPredicate { get { return true; } }

        public long? MessageCount => _bm.MsgQty;

        public IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f)
        {
            return _bm.Select(f);
        }
    }
}
