using System;

namespace UdpTransport.PacketTransport.Packets
{
    /// <summary>
    /// Просьба повторить часть с номером idx (4 байта).
    /// </summary>
    static class RepeatPacket
    {
        internal static bool Action(byte[] data, IPacketManager channel)
        {
            if (data.Length < 4)
                return false;
            channel.OnRepeatPacket(BitConverter.ToInt32(data, 0));
            return true;
        }
    }
}
