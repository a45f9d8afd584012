/*
 * Event arguments carrying a channel's EChannelState, which can still be set after construction.
 */
using System;

namespace MinoVel.Infrastructure.Driver
{
    public class ChannelStateEventArgs : EventArgs
    {
        private EChannelState _channelState;

        public EChannelState ChannelState
        {
            get { return _channelState; }
            set { _channelState = value; }
        }
    }
}
