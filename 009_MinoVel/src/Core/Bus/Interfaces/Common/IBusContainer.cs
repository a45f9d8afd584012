using MinoVel.Core.Bus.Common;


namespace MinoVel.Core.Bus.Interfaces.Common
{
	/// <summary>
	/// Контейнер менеджера шины.
	/// </summary>
	public interface IBusContainer
	{
		/// <summary>
		/// Менеджер шины.
		/// </summary>
		IBusManager BusManager { get; }
	}
}
