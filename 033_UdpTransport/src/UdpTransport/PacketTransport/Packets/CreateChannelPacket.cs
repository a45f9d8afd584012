/*
 * Carries configuration bytes as the packet body, and on receipt passes any body unchecked to
 * OnCreateChannelPacket, always returning true.
 */
using System;

namespace UdpTransport.PacketTransport.Packets
{
    class CreateChannelPacket : BasePacket
    {

        public CreateChannelPacket(byte[] config)
            : base((ushort)config.Length, Consts.M_CreateChannel)
        {
            WriteArrayIntoPacket(config, 0);
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            channel.OnCreateChannelPacket(data);
            return true;
        }
    }
}
