/*
 * Declares sent and received byte and packet counters, byte-adding methods and a reset.
 */
namespace MinoVel.Infrastructure.Driver.Stat
{
	public interface ITrafficStat
	{
		void AddSentBytes(int sent);
		void AddReceivedBytes(int received);

		int SentBytes { get; }
		int ReceivedBytes { get; }

		int SentPackets { get; }
		int ReceivedPackets { get; }

		void ClearStat();
	}
}
