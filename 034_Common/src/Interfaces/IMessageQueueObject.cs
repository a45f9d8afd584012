/*
 * An enqueued object paired with the time it was added, as seen by queue predicates.
 */
using System;

namespace Common.Interfaces
{
    public interface IMessageQueueObject
    {
        object Object { get; }
        DateTime AddedTime { get; }
    }
}
