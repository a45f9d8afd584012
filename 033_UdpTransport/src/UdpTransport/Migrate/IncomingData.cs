/*
 * Callback signatures for a transport channel that delivers one byte array, a list of byte arrays,
 * or a connection state change.
 */
using System.Collections.Generic;
using PacketTransport.Transport;

namespace UdpTransport.Migrate
{
    public delegate void IncomingData(ITransportChannel sender, byte[] data);
    public delegate void IncomingDataEx(ITransportChannel sender, List<byte[]> data);
    public delegate void TransportChannelNotify(EConnectionState state);
}
