/*
 * Event data that pairs a received NetworkMessage with a server identifier string; both are fixed
 * at construction.
 */
using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Infrastructure.Interfaces
{
	public class TransportMessageReceivedEventArgs : EventArgs
	{
		public string ServerId { get; private set; }

		public NetworkMessage Message { get; private set; }
		
		public TransportMessageReceivedEventArgs(string serverId, NetworkMessage message)
		{
			ServerId = serverId;
			Message = message;
		}
	}
}
