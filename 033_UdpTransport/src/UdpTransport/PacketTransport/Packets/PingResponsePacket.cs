using System;

namespace UdpTransport.PacketTransport.Packets
{
    sealed class PingResponsePacket : BasePacket
    {
        public PingResponsePacket()
            : base(0, Consts.M_PingConnectionResponse)
        {
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            if (data.Length != 0)
                return false;
            channel.OnPingResponsePacket();
            return true;
        }
    }
}
