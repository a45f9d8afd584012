/*
 * Extends the byte counters with details for one channel: last-packet progress, connection state,
 * endpoint, alias, message counts and the channel itself.
 */
using System.Net;
using PacketTransport.Transport;

namespace UdpTransport.Statistic
{
    public interface ITransportStatistic : IStatistic
    {
        double? GetPercentDownloadedInLastPacket();

        double? GetPercentUploadedInLastPacket();

        EConnectionState GetConnectionState();

        IPEndPoint GetEndPoint();

        string GetAlias();

        long GetCountSendedMesseges();

        long GetCountReceivedMessages();

        ITransportChannel GetChannel();
    }
}
