using System;

namespace UdpTransport.PacketTransport.Packets
{
    /// <summary>
    /// Ответ на пакет с адреса, для которого на этой стороне нет канала.
    /// </summary>
    sealed class NoConnectionPacket : BasePacket
    {
        public NoConnectionPacket()
            : base(0, Consts.M_PingResponseNoConnection)
        {
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            if (data.Length != 0)
                return false;
            channel.OnNoConnectionPacket();
            return true;
        }
    }
}
