/*
 * Event arguments carrying an id array and a sender name as public fields.
 */
using System;

namespace MinoVel.Core.Bus.Common
{
    public class PublishArgs : EventArgs
    {
        public Guid[] Ids;

        public string Sender;
    }
}
