/*
 * Event data for IServer.NewChannelCreated, carrying the new channel and its header, both fixed at
 * construction.
 */
using System;

namespace Common.Interfaces
{
    public class NewChannelArgs: EventArgs
    {
        public NewChannelArgs(IChannel ch, IHeader h)
        {
            Channel = ch;
            Header = h;
        }

        public IChannel Channel { get; private set; }
        public IHeader Header { get; private set; }
    }
}
