/*
 * Connection contract that combines a queue of byte arrays with disposal and traffic counters. It
 * also exposes connection state, the remote endpoint, and events for send completion, connect and
 * disconnect.
 */
using System;
using System.Net;

namespace Common.Interfaces
{
    public interface IChannel: IQueue<Byte[]>, IDisposable, IChannelStat
    {
        event EventHandler<SendCompleteArgs> SendCompleted;
        Boolean CanSend { get;}
        Boolean EmptyReceive { get; }
        IPEndPoint RemoteEndPoint { get; }
        event EventHandler AfterConnect;
        event EventHandler AfterDisconnect;
        Boolean Connected { get; }
    }
}
