/*
 * Declares a messenger that sends byte buffers to endpoints, runs a Work step, subscribes
 * endpoints with a success result and exposes an Alias.
 */
using System.Threading;
using System.Net;
using System.Collections.Generic;

using UdpTransport.PacketTransport;
using UdpTransport.PacketTransport.Packets;
using PacketTransport.Transport;

using UdpTransport;

namespace PacketTransport.Messengers
{
    public interface ITransportMessenger
    {
        bool Active { get; set; }

        void SendTo(IPEndPoint endPoint, byte[] buffer);
        void Work();

        /// <summary>
        /// These are write-only, so the owner hands over its own queue and event and cannot read
        /// them back here.
        /// </summary>
        Queue<ReceivedPacket> MessageQueue { set; }
        ManualResetEvent HaveRecievedMessage { set; }

        bool SubscribeEndPoint(IPEndPoint endPoint);
        bool DeSubscribeEndPoint(IPEndPoint endPoint);

        string Alias { get; }
    }
}
