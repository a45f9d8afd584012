using System;


namespace MinoVel.Infrastructure.Bus.State
{
	/// <summary>
	/// Сервер состояний.
	/// </summary>
	public interface IStateServer : IDisposable
	{
		/// <summary>
		/// Имя сервера.
		/// </summary>
		string DisplayName { get; }

		/// <summary>
		/// Изменились состояния.
		/// </summary>
		event EventHandler<StateReceivedEventArgs> StateChanged;
	}
}
