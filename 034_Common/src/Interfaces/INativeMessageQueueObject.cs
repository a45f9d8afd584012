/*
 * A raw byte payload paired with the time it was added, as seen by queue predicates.
 */
using System;

namespace Common.Interfaces
{
    public interface INativeMessageQueueObject
    {
        byte[] Data { get; }
        DateTime AddedTime { get; }
    }
}
