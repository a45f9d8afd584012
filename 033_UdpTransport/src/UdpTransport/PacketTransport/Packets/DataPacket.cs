using System;

namespace UdpTransport.PacketTransport.Packets
{
    /// <summary>
    /// Часть сообщения: число частей (4), номер части с 1 (4), идентификатор сообщения (4), данные.
    /// </summary>
    sealed class DataPacket : BasePacket
    {
        public const int HeaderLength = 12;

        public DataPacket(byte[] data, int offset, int length, int total, int current, int id)
            : base((ushort)(HeaderLength + length), Consts.M_Packet)
        {
            WriteArrayIntoPacket(BitConverter.GetBytes(total), 0);
            WriteArrayIntoPacket(BitConverter.GetBytes(current), 4);
            WriteArrayIntoPacket(BitConverter.GetBytes(id), 8);
            var part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            WriteArrayIntoPacket(part, HeaderLength);
        }

        internal static bool Action(byte[] data, IPacketManager channel)
        {
            if (data.Length < HeaderLength)
                return false;
            var total = BitConverter.ToInt32(data, 0);
            var current = BitConverter.ToInt32(data, 4);
            if (total < 1 || current < 1 || current > total)
                return false;
            var part = new byte[data.Length - HeaderLength];
            Array.Copy(data, HeaderLength, part, 0, part.Length);
            channel.OnDataPacket(part, total, current, BitConverter.ToInt32(data, 8));
            return true;
        }
    }
}
