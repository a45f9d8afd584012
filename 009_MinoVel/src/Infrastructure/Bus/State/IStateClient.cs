using System;

using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Bus.State
{
	/// <summary>
	/// Клиент состояний.
	/// </summary>
	public interface IStateClient : IDisposable
	{
		/// <summary>
		/// Отправить данные об изменении состояния.
		/// </summary>
		/// <param name="value">Данные.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void SendState(DynamicData value, DynamicData additionalInfo = null);
	}
}
