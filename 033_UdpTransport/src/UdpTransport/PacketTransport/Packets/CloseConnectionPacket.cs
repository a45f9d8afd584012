/*
 * Close-connection message whose body must be empty when it is received.
 */
using System;

namespace UdpTransport.PacketTransport.Packets
{
    sealed class CloseConnectionPacket : BasePacket
    {
        public CloseConnectionPacket()
            : base(0, Consts.M_CloseConnection)
        {

        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            // A nonempty body returns false and OnCloseConnectionPacket is not called.
            if (data.Length != 0)
                return false;
            channel.OnCloseConnectionPacket();
            return true;
        }
    }
}
