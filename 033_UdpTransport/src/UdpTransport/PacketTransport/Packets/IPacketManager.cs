/*
 * Handler contract with one callback for each packet kind: ping, service, command, data,
 * confirmation, repeat, close, channel creation and unknown packets.
 */
namespace UdpTransport.PacketTransport.Packets
{
    interface IPacketManager
    {
        void OnBasePacket();
        void OnPingPacket(byte[] arr);
        void OnPingResponsePacket();
        void OnServicePacket(byte[] data);
        void OnCommandPacket(byte[] data);
        void OnUnknownPacket(byte[] data);
        void OnCloseConnectionPacket();
        /// <summary>
        /// A data packet carries its position as current of total within message id.
        /// </summary>
        void OnDataPacket(byte[] data, int total, int current, int id);
        void OnConfirmPacket(int[] currentReceivedPacket, int totalReceivePackets, int ID);
        void OnRepeatPacket(int idx);
        void OnNoConnectionPacket();
        void OnCreateChannelPacket(byte[] config);
    }
}
