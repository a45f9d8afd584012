/*
 * Pairs the postman that delivers a connection's messages with a ConnectionStatistic; both setters
 * are private, so the pair is fixed at construction.
 */
namespace MinoVel.Core.Bus.Common
{
	using MinoVel.Bus.Common;

	internal class ConnectionContext
	{
		public ConnectionContext(IPostman messageHandler)
		{
			this.MessageHandler = messageHandler;
			this.ConnectionStatistic = new ConnectionStatistic();
		}

		public IPostman MessageHandler { get; private set; }
		public ConnectionStatistic ConnectionStatistic { get; private set; }
	}

	internal class ConnectionStatistic
	{
		public ConnectionStatistic() {}
	}
}
