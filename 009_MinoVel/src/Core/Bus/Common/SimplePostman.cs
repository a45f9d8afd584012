/*
 * Delivers synchronously: DeliverMessage raises MessageDelivered at once on the caller's thread,
 * and the empty default handler keeps the event non-null when nobody subscribed.
 */
using System;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	public sealed class SimplePostman : IPostman
	{
		//Чтобы не было нала
		public event EventHandler<MessageDeliveredEventArgs> MessageDelivered = (param1, param2) => { };

		public void DeliverMessage(Message message, IBusConnection sender)
		{
			MessageDelivered(this, new MessageDeliveredEventArgs(message, sender));
		}

		public void Dispose()
		{
			 //Некого останавливать
		}
	}
}
