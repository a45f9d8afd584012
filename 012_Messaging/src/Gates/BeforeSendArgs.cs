/*
 * Event data that carries an object with a Cancel flag that any handler may set; the object is
 * fixed at construction.
 */
using System;

namespace Messaging.Gates
{
    public class BeforeSendArgs : EventArgs
    {
        public BeforeSendArgs(object obj)
        {
            Object = obj;
        }

        public object Object { get; private set; }

        public bool Cancel { get; set; }
    }
}
