/*
 * Server contract that starts and stops, looks up or opens channels by remote endpoint, and raises
 * an event for each new channel.
 */
using System;
using System.Net;

namespace Common.Interfaces
{
    public interface IServer: IDisposable
    {
        IChannel this[IPEndPoint point] { get; }
        IChannel AddChannel(IPEndPoint to);
        void Start();
        void Stop();
        event EventHandler<NewChannelArgs> NewChannelCreated;
    }
}
