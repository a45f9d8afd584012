using System;
using System.Collections.Generic;

using MinoVel.Entities;
using MinoVel.Infrastructure.ObjectModel;


namespace MinoVel.Infrastructure.Data
{
	/// <summary>
	/// Репозиторий структуры дерева.
	/// </summary>
	public interface IDataRepository : IDisposable
	{
		/// <summary>
		/// Получить ВСЕ объекты.
		/// </summary>
		/// <returns> Коллекция объектов. </returns>
		IEnumerable<Node> GetAllNodes();

		/// <summary>
		/// Начать транзакцию.
		/// </summary>
		/// <returns> Объект транзакции. </returns>
		/// <remarks> Транзакция используется для объединения нескольких операций сохранения
		/// в одну для повышения производительности.</remarks>
		object BeginTransaction();
		/// <summary>
		/// Завершить транзакцию.
		/// </summary>
		/// <param name="transaction">Объект транзакции.</param>
		/// <remarks> Транзакция используется для объединения нескольких операций сохранения
		/// в одну для повышения производительности.</remarks>
		void EndTransaction(object transaction);
		/// <summary>
		/// Удалить атрибут.
		/// </summary>
		/// <param name="container">Контейнер атрибутов.</param>
		/// <param name="transaction">Транзакция.</param>
		void RemoveAttributeContainer(AttributeContainer container, object transaction);
		/// <summary>
		/// Сохранить атрибут.
		/// </summary>
		/// <param name="entity"> Сущность.</param>
		/// <param name="oldEntity"> Предыдущая версия объекта. Если old равен null, то будет создан новый объект. Если не равен null, то выполниться обновление существующего объекта.</param>
		/// <param name="transaction">Транзакция.</param>
		void SaveAttributeContainer(AttributeContainer entity, AttributeContainer oldEntity, object transaction);
	}
}
