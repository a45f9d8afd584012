/*
 * Wraps raw command bytes as the packet body, and on receipt passes any body unchecked to
 * OnCommandPacket, always returning true.
 */
using System;

namespace UdpTransport.PacketTransport.Packets
{
    sealed class CommandPacket : BasePacket
    {
        public CommandPacket(byte[] data)
            : base((ushort)data.Length, Consts.M_Command)
        {
            WriteArrayIntoPacket(data, 0);
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            channel.OnCommandPacket(data);
            return true;
        }
    }
}
