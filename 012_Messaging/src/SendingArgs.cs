/*
 * Event data for an outgoing message and the name of the destination gate, raised by
 * ConnectionsManager before a gate sends.
 */
using System;

namespace Messaging
{
    public class SendingArgs : EventArgs
    {
        public SendingArgs(object message, string destID)
        {
            Message = message;
            DestID = destID;
        }

        public object Message { get; private set; }

        public string DestID { get; private set; }
        public override string ToString()
        {
            return "Sending: \"" + Message + "\" to " + DestID;
        }
    }
}
