/*
 * Pairs the postman assigned to a connection with a new ConnectionStatistic, which has no members
 * yet; both are set once in the constructor.
 */
using MinoVel.Infrastructure.Bus;
using MinoVel.Infrastructure.Bus.Common;

namespace MinoVel.Core.Bus.Common
{
	internal class ConnectionContext
	{
		public ConnectionContext(IPostman messageHandler)
		{
			MessageHandler = messageHandler;
			ConnectionStatistic = new ConnectionStatistic();
		}

		public IPostman MessageHandler { get; private set; }

		public ConnectionStatistic ConnectionStatistic { get; private set; }
	}

	internal class ConnectionStatistic
	{
	}
}
