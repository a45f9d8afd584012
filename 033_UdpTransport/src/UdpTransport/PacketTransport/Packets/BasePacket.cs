using System;
using System.Text;
using UdpTransport.PacketTransport;

namespace UdpTransport.PacketTransport.Packets
{
    /// <summary>
    /// Frame layout: bytes 0-1 are Pilot and BeginMsg, byte 2 the protocol version, byte 3 the
    /// message type and bytes 4-5 the payload length. Then come the payload, EndMsg and Pilot. A
    /// 10-byte payload gives an 18-byte frame with EndMsg at 16 and Pilot at 17.
    /// </summary>
    abstract class BasePacket
    {
        byte[] _packet; // должен содержать всю структуру: преамбулу, данные покета и окончание
        int _len; // длина самого пакета без служебной информации
        const int _mainDataOffset = 6; // смещение данных
        const int _lengthAdditionalInfo = 8; // количество байт, занимаемых служебной информацией: вместе с данными пакета можно вычислить полную длину структуры

        protected BasePacket(ushort length, byte protocolID)
        {
            if (length < 0) throw new ArgumentOutOfRangeException();
            _len = length;
            _packet = new byte[length + _lengthAdditionalInfo];
            _packet[0] = Consts.Pilot;
            _packet[1] = Consts.BeginMsg;
            _packet[2] = Consts.CurrentProtocolVersion;
            _packet[3] = protocolID;
            // BitConverter uses host byte order, and CheckData reads the length back the same way,
            // so sender and receiver must share endianness.
            Array.Copy(BitConverter.GetBytes(length), 0, _packet, 4, 2);
            _packet[_packet.Length - 2] = Consts.EndMsg; 
            _packet[_packet.Length - 1] = Consts.Pilot;
        }

        /// <returns>1байт - данные</returns>
        protected byte this[int idx]
        {
            // The index is relative to the payload, from 0 to length - 1. The header offset is
            // added here.
            get
            {
                if (idx < 0 || idx >= _len) throw new ArgumentOutOfRangeException();
                return _packet[idx + _mainDataOffset];
            }
            set
            {
                if (idx < 0 || idx >= _len) throw new ArgumentOutOfRangeException();
                _packet[idx + _mainDataOffset] = value;
            }
        }

        /// <summary>
        /// offset is relative to the payload, and the whole array must fit inside the declared
        /// payload length.
        /// </summary>
        protected void WriteArrayIntoPacket(byte[] arr, int offset)
        {
            if (arr == null) throw new ArgumentNullException();
            if (offset < 0 || offset + arr.Length > _len) throw new ArgumentOutOfRangeException();
            Array.Copy(arr, 0, _packet, offset + _mainDataOffset, arr.Length);
        }

        /// <summary>
        /// Функция для получения сформированного пакета
        /// </summary>
        /// <returns>каждый пакет имеет одинаковую структуру: 2 байта - ограничитель, 
        /// 1 байтов - версия протокола, 1 байт - идентификатор протокола, 2 байтов - длина, N байт - данные, 2 байта - конец.
        /// При доступе к полям используют смещение в 6 байт - но функция и процедура возвращают весь пакет без изменений </returns>
        public byte[] getPacket()
        {
            // Returns the internal buffer itself, not a copy, so later writes through the indexer
            // change what the caller holds.
            return _packet;
        }

        /// <summary>
        /// Returns the payload length, or -1 when the buffer is shorter than the header or than the
        /// declared length, or when framing bytes or version mismatch. Bytes past the end of the
        /// frame are ignored.
        /// </summary>
        static int CheckData(byte[] data)
        {
            if (data.Length < _lengthAdditionalInfo) return -1;
            int packLen = BitConverter.ToUInt16(data, 4);
            if (packLen + _lengthAdditionalInfo > data.Length) return -1; // количество байт меньше, чем указанная длина
            if (!CheckBuffer(data, packLen + _lengthAdditionalInfo)) return -1;
            return packLen;
        }

        /// <summary> Функция распознавания пакета по брошенным данным.
        /// ВНИМАНИЕ! Данные идут сразу за заголовком! все необходимые проверки выполняются внутри функции </summary>
        internal static bool ActionOnPacket(byte[] data, IPacketManager owner)
        {
            if (data == null || owner == null) throw new ArgumentNullException();
            int packLen = CheckData(data);
            // Returns false only when framing fails; otherwise the result comes from the type
            // handler.
            if (packLen == -1) return false;
            Waypoint.Mark("BasePacket_ActionOnPacket", owner);
            var ndat = ExtractDataFromBuffer(data, packLen);

            // Called for every correctly framed packet, before dispatch and whatever its type.
            owner.OnBasePacket();

            switch (data[3]) // в третьей ячейке - сигнатура пакета: определяет тип пакета и расположение данных в буфере
            {
                case Consts.M_PingConnection: { Waypoint.Mark("PingPacket.Action", owner); return PingPacket.Action(ndat, owner); }
                case Consts.M_PingConnectionResponse: { Waypoint.Mark("PingResponsePacket.Action", owner); return PingResponsePacket.Action(ndat, owner); }
                case Consts.M_PingResponseNoConnection: { Waypoint.Mark("NoConnectionPacket.Action", owner); return NoConnectionPacket.Action(ndat, owner); }
                case Consts.M_CloseConnection: { Waypoint.Mark("CloseConnectionPacket.Action", owner); return CloseConnectionPacket.Action(ndat, owner); }
                case Consts.M_Packet: { Waypoint.Mark("DataPacket.Action", owner); return DataPacket.Action(ndat, owner); }
                case Consts.M_Confirm: { Waypoint.Mark("ConfirmPacket.Action", owner); return ConfirmPacket.Action(ndat, owner); }
                case Consts.M_Command: { Waypoint.Mark("CommandPacket.Action", owner); return CommandPacket.Action(ndat, owner); }
                case Consts.M_Service: { Waypoint.Mark("ServicePacket.Action", owner); return ServicePacket.Action(ndat, owner); }
                case Consts.M_RepeatPacket: { Waypoint.Mark("RepeatPacket.Action", owner); return RepeatPacket.Action(ndat, owner); }
                // M_CreateChannel has no case here and falls through to UnknownPacket; it is read
                // only through GetConfigInCreateChannelPacket.
                default: { Waypoint.Mark("UnknownPacket.Action", owner); return UnknownPacket.Action(ndat, owner); }
            }
        }

        static bool CheckBuffer(byte[] data, int len)
        {
            // The closing markers are checked at the end computed from the declared length, not at
            // the end of the buffer.
            if (data[0] != Consts.Pilot || data[len - 1] != Consts.Pilot) return false;
            if (data[1] != Consts.BeginMsg || data[len - 2] != Consts.EndMsg) return false;
            if (Consts.CurrentProtocolVersion != data[2]) return false;
            return true;
        }

        static byte[] ExtractDataFromBuffer(byte[] inputBuffer, int len)
        {
            byte[] ndat = new byte[len];
            Array.Copy(inputBuffer, _mainDataOffset, ndat, 0, len);
            return ndat;
        }

        /// <summary>Функция обрабатывает пакет создания соединения и отдает данные с полезной нагрузкой </summary>
        /// <returns>Если пакет все равно не распознан - вернет null</returns>
        public static byte[] GetConfigInCreateChannelPacket(byte[] data)
        {
            if (data == null) throw new ArgumentNullException();
            int packLen = CheckData(data);
            if (packLen == -1) return null;
            if (data[3] != Consts.M_CreateChannel) return null;
            return ExtractDataFromBuffer(data, packLen);
        }

        /// <summary>Проверяет, является ли пакет ответом об отсутствии соединения </summary>
        public static bool IsNoConnectionPacket(byte[] data)
        {
            if (data == null) throw new ArgumentNullException();
            int packLen = CheckData(data);
            if (packLen == -1) return false;
            ExtractDataFromBuffer(data, packLen);
            return (data[3] == Consts.M_PingResponseNoConnection);
        }
    }
}
