/*
 * Encodes and decodes a confirmation message laid out as a one-byte count, that many 32-bit ints,
 * then a total and an ID, for 9 + 4 × count bytes.
 */
using System;

namespace UdpTransport.PacketTransport.Packets
{
    sealed class ConfirmPacket : BasePacket
    {
        public ConfirmPacket(int[] currentReceivePackets, int totalReceivePackets, int ID)
            : base((ushort)(9 + currentReceivePackets.Length * 4), Consts.M_Confirm)
        {
            this[0] = (byte)currentReceivePackets.Length;
            int j = 1;
            foreach (var i in currentReceivePackets)
            {
                WriteArrayIntoPacket(BitConverter.GetBytes(i), j);
                j += 4;
            }
            WriteArrayIntoPacket(BitConverter.GetBytes(totalReceivePackets), j);
            WriteArrayIntoPacket(BitConverter.GetBytes(ID), j + 4);
        }
        internal static bool Action(byte[] data, IPacketManager channel)
        {
            // Rejects bodies shorter than 9 bytes or shorter than the count byte implies; any
            // extra trailing bytes are ignored.
            if (data.Length < 9 || data.Length < 9 + data[0] * 4)
                return false;

            var currentPackets = new int[data[0]];
            int index = 1;

            for (int i = 0; i < currentPackets.Length; i++)
            {
                currentPackets[i] = BitConverter.ToInt32(data, index);
                index += 4;
            }

            int totalPackets = BitConverter.ToInt32(data, index);
            int ID = BitConverter.ToInt32(data, index + 4);

            channel.OnConfirmPacket(currentPackets, totalPackets, ID);
            return true;
        }
    }
}
