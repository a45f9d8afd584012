/*
 * Routes by broadcast: each connection except the sender, compared by reference, gets one
 * DeliveryRule. With three connections including the sender, two rules result. A null message or
 * connections array yields null.
 */
using System.Collections.Generic;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	public class SimpleMessageManager : IMessageManager
	{
		public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
		{
			if (message == null || connections == null)
				return null;

			var result = new List<DeliveryRule>();

			foreach (var connection in connections)
			{
				if (connection == sender)
					continue;

				result.Add(new DeliveryRule(sender, connection, message));
			}

			return result;
		}
	}
}
