namespace UdpTransport.PacketTransport.Packets
{
    static class UnknownPacket
    {
        internal static bool Action(byte[] data, IPacketManager channel)
        {
            channel.OnUnknownPacket(data);
            return false;
        }
    }
}
