/*
 * Opens a queue by name by probing storage formats in a fixed order, and falls back to a new
 * plain-file queue. HybridQueue.IsValidQueue applies the plain-file test, so an existing plain
 * queue file opens wrapped in a HybridQueue.
 */
using Common.Interfaces;

using Queues.DequeFileMQ;
using Queues.HybridMQ;
using Queues.Old;
using Queues.PlainFileMQ;

namespace Queues
{
    public static class NativeMessageQueueLoader
    {
        public static INativeMessageQueue Load(string path)
        {
            if (HybridQueue.IsValidQueue(path))
                return new HybridQueue(path);

            if (DequeFileMessageQueue.IsValidQueue(path))
                return new DequeFileMessageQueue(path);

            if (PlainFileMessageQueue.IsValidQueue(path))
                return new PlainFileMessageQueue(path);

            if (OldFileMessageQueue.IsValidQueue(path))
                return new OldFileMessageQueue(path);

            return new PlainFileMessageQueue(path);
        }
    }
}
