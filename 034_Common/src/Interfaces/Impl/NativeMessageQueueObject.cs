/*
 * Immutable INativeMessageQueueObject holding a byte payload and its added time. The array
 * reference is stored as given, so later changes to that array show through Data.
 */
using System;

namespace Common.Interfaces.Impl
{
    public class NativeMessageQueueObject: INativeMessageQueueObject
    {
        public NativeMessageQueueObject(byte[] data, DateTime addTime)
        {
            Data = data;
            AddedTime = addTime;
        }

        public byte[] Data
        {
            get; private set;
        }

        public DateTime AddedTime
        {
            get; private set;
        }
    }
}
