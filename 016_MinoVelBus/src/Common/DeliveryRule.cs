using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Правило доставки сообщения
	/// </summary>
	[Serializable]
	public class DeliveryRule
	{
		/// <summary>
		///     .ctor
		/// </summary>
		/// <param name="sender">Подключение отправителя</param>
		/// <param name="receiver">Подключение получателя</param>
		/// <param name="message">Сообщение</param>
		public DeliveryRule(IBusConnection sender, IBusConnection receiver, Message message)
		{
			Message = message;
			Receiver = receiver;
			Sender = sender;
		}

		/// <summary> Подключение отправителя </summary>
		public IBusConnection Sender { get; private set; }

		/// <summary> Подключение получателя </summary>
		public IBusConnection Receiver { get; private set; }

		/// <summary> Сообщение </summary>
		public Message Message { get; private set; }

		/// <summary>
		/// Null ends show as empty, e.g. "A-&gt;" when there is no receiver.
		/// </summary>
		public override string ToString()
		{
			return (Sender == null ? "" : Sender.ToString()) + "->" + (Receiver == null ? "" : Receiver.ToString());
		}
	}
}
