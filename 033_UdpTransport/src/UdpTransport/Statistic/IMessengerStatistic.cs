/*
 * Adds an active switch and a read-only alias to the byte counters of IStatistic.
 */
namespace UdpTransport.Statistic
{
    public interface IMessengerStatistic : IStatistic
    {
        bool Active { get; set; }
        string Alias { get; }
    }
}
