/*
 * Event data for IChannel.SendCompleted: whether the send succeeded, plus an opaque Meta object,
 * both fixed at construction.
 */
using System;

namespace Common.Interfaces
{
    public class SendCompleteArgs: EventArgs
    {
        public SendCompleteArgs(bool succ, object meta)
        {
            Successfull = succ;
            Meta = meta;
        }

        public bool Successfull { get; private set; }
        public object Meta {get; private set;}
    }
}
