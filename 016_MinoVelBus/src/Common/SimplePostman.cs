/*
 * Delivers synchronously: DeliverMessage raises MessageDelivered on the caller's thread with no
 * queue, so Length is 0.
 */
using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Примитивный доставщик
	/// </summary>
	public sealed class SimplePostman : IPostman
	{
		public void DeliverMessage(Message message, IBusConnection sender)
		{
			MessageDelivered.Invoke(this, new MessageDeliveredEventArgs(message, sender));
		}

		public void Dispose() { }

		public int Length
		{
			get { return 0; }
		}

		/// <summary>
		/// The empty delegate keeps Invoke from meeting null.
		/// </summary>
		public event EventHandler<MessageDeliveredEventArgs> MessageDelivered = delegate { };
	}
}
