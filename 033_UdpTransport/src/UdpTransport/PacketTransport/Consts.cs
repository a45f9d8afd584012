/*
 * Constants for the packet transport: frame marker bytes, the protocol version, single-bit flag
 * masks, message type codes and size limits. BasePacket frames every packet as Pilot, BeginMsg,
 * version, type code, a two-byte length, the data, then EndMsg and Pilot, and rejects frames whose
 * version byte differs from CurrentProtocolVersion.
 */
namespace UdpTransport.PacketTransport
{
    internal class Consts
    {
        /// <summary>
        /// Static field, not a const, so it can be changed at run time.
        /// </summary>
        public static int MaxBufferSize = 2048;

        /// <summary>
        /// Each PF_ and EF_ value uses one bit, so they can be OR-ed together.
        /// BasePacket.ActionOnPacket chooses a handler from byte 3 of the frame. Codes without a
        /// case there, such as the series codes, go to UnknownPacket; M_CreateChannel is read only
        /// by GetConfigInCreateChannelPacket.
        /// </summary>
        public const byte
            Pilot = 0x7e,
            BeginMsg = 0x3c,
            EndMsg = 0x3e,
            CurrentProtocolVersion = 6,
            CurrentDataComProtocolVersion = 2,

            PF_NeedConfirm = 0x01,
            PF_TestMessageLen = 0x02,

            EF_NoBeginPilot = 0x01,
            EF_NoEndPilot = 0x02,
            EF_TruncPacket = 0x04,
            EF_UnknownMsg = 0x08,
            EF_UnmatchPackId = 0x10,
            EF_SeriesViol = 0x20,
            EF_Short = 0x40,
            EF_Error = 0x80,

            M_PingConnection = 0x03,
            M_PingConnectionResponse = 0x04,
            M_PingResponseNoConnection = 0x05,
            M_CreateChannel = 0x06,
            M_CloseConnection = 0x08,
            M_Service = 0x09,

            M_ResetSeries = 0x0A,
            M_SeriesViolation = 0x0B,
            M_BeginSeries = 0x0C,
            M_EndSeries = 0x0D,
            M_Command = 0x7F,
            M_Packet = 0x80,
            M_Confirm = 0x81,
            M_RepeatPacket = 0x82;

        public const byte
            MinMessageSize = 16,
            PingMessageSize = 12;

        public const int
            MaxDataSize = 1300,
            MinMTU = 512,
            MaxMTU = 1440;
    }
}
