using System.Collections.Generic;
using MinoVel.Entities;


namespace MinoVel.Core.Security
{
	/// <summary>
	/// Хранилище пользователей.
	/// </summary>
	/// <remarks>
	/// Загружает всех пользователей.
	/// </remarks>
	public interface IUsersStorage
	{
		/// <summary>
		/// Событие подгрузки пользователей.
		/// </summary>
		event System.Action<IEnumerable<Node>> UsersLoaded;
	}
}
