using System;

namespace MinoVel.Infrastructure.Data
{
	/// <summary>
	/// Менеджер репозиториев.
	/// </summary>
	/// <typeparam name="T">Тип репозитория.</typeparam>
	/// <remarks>
	/// Менеджер создаёт репозиторий необходимого типа и предоставляет к нему доступ.
	/// </remarks>
	public interface IRepositoryManager<T> : IDisposable
	{
		/// <summary>
		/// Получить репозиторий.
		/// </summary>
		/// <returns>Репозиторий.</returns>
		T GetRepository();
	}
}
