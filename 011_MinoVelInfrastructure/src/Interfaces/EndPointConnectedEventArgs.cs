/*
 * Event data carrying a server identifier string that is fixed at construction.
 */
using System;

namespace MinoVel.Infrastructure.Interfaces
{
	public class EndPointConnectedEventArgs : EventArgs
	{
		public string ServerId { get; private set; }

		public EndPointConnectedEventArgs(string serverId)
		{
			ServerId = serverId;
		}
	}
}
