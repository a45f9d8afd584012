/*
 * Carries the message a connection raises through SendMessage, which Bus either queues or, for
 * "KillMe", treats as a close request.
 */
using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Аргумент события отправки сообщения
	/// </summary>
	public class SendMessageEventrArgs : EventArgs
	{
		public SendMessageEventrArgs(Message message)
		{
			Message = message;
		}

		public Message Message { get; private set; }
	}
}
