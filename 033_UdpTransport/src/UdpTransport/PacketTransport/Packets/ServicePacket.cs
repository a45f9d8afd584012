namespace UdpTransport.PacketTransport.Packets
{
    static class ServicePacket
    {
        internal static bool Action(byte[] data, IPacketManager channel)
        {
            channel.OnServicePacket(data);
            return true;
        }
    }
}
