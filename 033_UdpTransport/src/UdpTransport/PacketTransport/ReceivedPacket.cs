using System.Net;
using System.Net.Sockets;

namespace UdpTransport.PacketTransport
{
    /// <summary>	Class for return result from UDP socket receive.	</summary>
    public class ReceivedPacket
    {
        public byte[] data; 
        public IPEndPoint endPoint; 
        /// <summary>
        /// Only this flag is readonly; data and endPoint stay writable public fields after
        /// construction.
        /// </summary>
        public readonly bool UnknownEndPoint;

        public ReceivedPacket(byte[] data, IPEndPoint endPoint, bool unknownEndPoint) 
        {
            this.data = data;
            this.endPoint = endPoint;
            UnknownEndPoint = unknownEndPoint;
        }
    }
}
