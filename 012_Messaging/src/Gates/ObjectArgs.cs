/*
 * Event data that carries one object, which only the constructor sets.
 */
using System;

namespace Messaging.Gates
{
    public class ObjectArgs : EventArgs
    {
        public ObjectArgs(object obj)
        {
            Object = obj;
        }

        public object Object { get; private set; }
    }
}
