namespace MinoVel.Infrastructure.Common
{
	/// <summary>
	/// Тип изменения узла.
	/// </summary>
	public enum EChangeNodeType
	{
		/// <summary>
		/// Добавление.
		/// </summary>
		Add = 0,
		/// <summary>
		/// Изменение.
		/// </summary>
		Edit = 1,
		/// <summary>
		/// Удаление.
		/// </summary>
		Delete = 2,
	}
}
