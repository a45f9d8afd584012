/*
 * Immutable IMessageQueueObject: the constructor sets the object and its added time once, and the
 * private setters keep them from changing afterwards.
 */
using System;

namespace Common.Interfaces.Impl
{
    public class MessageQueueObject: IMessageQueueObject
    {
        public MessageQueueObject(object obj, DateTime addTime)
        {
            Object = obj;
            AddedTime = addTime;
        }

        public object Object
        {
            get; private set;
        }

        public DateTime AddedTime
        {
            get; private set;
        }
    }
}
