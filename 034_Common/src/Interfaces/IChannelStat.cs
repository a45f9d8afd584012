/*
 * Exposes a channel's sent and received byte totals as doubles.
 */
namespace Common.Interfaces
{
    public interface IChannelStat
    {
        double SendedBytes { get; }
        double ReceivedBytes { get; }
    }
}
