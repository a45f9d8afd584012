/*
 * Byte-array counterpart of IMessageQueue with the same peek, batch dequeue, clear and select
 * operations. MessageCount is nullable, so an implementation may report no count.
 */
using System;
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface INativeMessageQueue: IDisposable
    {
        void Enqueue(byte[] obj);
        byte[][] Top(int qty);
        void Dequeue(int qty);
        void Clear();
        void Clear(Predicate<INativeMessageQueueObject> f);
        IEnumerable<byte[]> Select(Predicate<INativeMessageQueueObject> f);
        Int64? MessageCount { get; }
    }
}
