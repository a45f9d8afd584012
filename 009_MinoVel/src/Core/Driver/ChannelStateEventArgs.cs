/*
 * Event arguments carrying a single EChannelState value, settable after creation.
 */
using System;

namespace MinoVel.Core.Driver
{
    public class ChannelStateEventArgs : EventArgs
    {
        public EChannelState ChannelState { get; set; }
    }
}
