using System;

namespace MinoVel.Infrastructure.Bus.Tree
{
	/// <summary>
	/// Тип подписки.
	/// </summary>
	/// <remarks>
	/// Указывает, на какие данные производится подписка.
	/// </remarks>
	[Flags]
	public enum ESubscribeType
	{
		/// <summary>
		/// Без подписки.
		/// </summary>
		None = 0,
		/// <summary>
		/// На модель.
		/// </summary>
		Map = 1,
		/// <summary>
		/// На значения свойств.
		/// </summary>
		PropertyValues = 2,
		/// <summary>
		/// На функциональные блоки.
		/// </summary>
		FunctionalBlock = 4,
		/// <summary>
		/// На представления.
		/// </summary>
		Presentations = 8,
		/// <summary>
		/// На безопасность.
		/// </summary>
		Security = 16,
		/// <summary>
		/// На всё.
		/// </summary>
		All = 255
	}
}
