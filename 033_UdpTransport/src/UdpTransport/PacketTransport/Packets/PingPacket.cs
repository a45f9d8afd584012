using System;

namespace UdpTransport.PacketTransport.Packets
{
    sealed class PingPacket : BasePacket
    {
        public PingPacket()
            : base(0, Consts.M_PingConnection)
        {
        }

        /// <summary>
        /// Пинг с идентификатором пароля канала; получатель сверяет его со своим.
        /// </summary>
        public PingPacket(byte[] identity)
            : base((ushort)identity.Length, Consts.M_PingConnection)
        {
            WriteArrayIntoPacket(identity, 0);
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            channel.OnPingPacket(data);
            return true;
        }
    }
}
