/*
 * Object-level queue with peek by count, batch removal, predicate-based clear and select, and
 * access to the underlying INativeMessageQueue of raw bytes.
 */
using System;
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface IMessageQueue: IDisposable
    {
        void Enqueue(object obj);
        object[] Top(int qty);
        void Dequeue(int qty);
        void Clear();
        void Clear(Predicate<IMessageQueueObject> f);
        IEnumerable<object> Select(Predicate<IMessageQueueObject> f);
        INativeMessageQueue BaseQueue { get; }
    }
}
