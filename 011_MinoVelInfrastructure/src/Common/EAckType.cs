namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Values are explicit; keep them stable if stored or serialized.
    /// </summary>
    public enum EAckType
    {
        NoAck = 0,
        AckWithoutComment = 1, //Ack not input lý do hủy
        AckWithComment = 2, //Ack has input lý do hủy
    }
}
