/*
 * Event data for an incoming message and the name of the gate it came from, as ConnectionsManager
 * raises it.
 */
#region

using System;

#endregion

namespace Messaging
{
    public class ReceivedArgs : EventArgs
    {
        public ReceivedArgs(object message, string sourceID)
        {
            Message = message;
            SourceID = sourceID;
        }

        public object Message { get; private set; }

        public string SourceID { get; private set; }

        public override string ToString()
        {
            return string.Format("Received: \"{0}\" from {1}", Message, SourceID);
        }
    }
}
