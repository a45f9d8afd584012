/*
 * Event data carrying one text message, set once at construction.
 */
#region

using System;

#endregion

namespace Messaging
{
    public class MessageArgs: EventArgs
    {
        public MessageArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
