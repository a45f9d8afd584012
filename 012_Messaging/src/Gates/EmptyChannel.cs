/*
 * A channel that never connects, cannot send and holds no data: Count is zero, Dequeue returns
 * null and RemoteEndPoint stays unset. Any code handed this channel sees every send fail at once,
 * so nothing waits for a connection.
 */
#region

using System;
using System.Net;
using Common.Interfaces;

#endregion

namespace Messaging.Gates
{
    public class EmptyChannel : IChannel, IQueue<byte[]>, IChannelStat
    {
        public event EventHandler<SendCompleteArgs>
            SendCompleted = (a, b) => { };

        public EmptyChannel()
        {
            Count = 0;
            SendedBytes = 0;
            ReceivedBytes = 0;
            CanSend = false;
            EmptyReceive = false;
            Connected = false;
        }

        public byte[] Dequeue()
        {
            return null;
        }

        /// <summary>
        /// Drops the bytes and reports a failed send straight away, passing the caller's metadata
        /// back through SendCompleted.
        /// </summary>
        public void Enqueue(byte[] t, object tmp)
        {
            SendCompleted(this, new SendCompleteArgs(false, tmp));
        }

        public int Count { get; private set; }

        public void Dispose()
        {
        }

        public double SendedBytes { get; private set; }
        public double ReceivedBytes { get; private set; }
        public bool CanSend { get; private set; }
        public bool EmptyReceive { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }

        public event EventHandler AfterConnect;
        public event EventHandler AfterDisconnect;

        public bool Connected
        {
            get;
            private set;
        }
    }
}
