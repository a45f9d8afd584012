namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Информация о подлючении к шине
	/// </summary>
	public interface IConnectionDescription
	{
		/// <summary>
		///     Идентификатор подключения
		/// </summary>
		string Id { get; }
		/// <summary>
		/// Имя подключения
		/// </summary>
		string DisplayName { get; }
	}
}
