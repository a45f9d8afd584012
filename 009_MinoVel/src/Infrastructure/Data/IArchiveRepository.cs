using System;
using System.Collections.Generic;

using MinoVel.Entities;

namespace MinoVel.Infrastructure.Data
{
	/// <summary>
	/// Определяет опции для запроса записи из архива.
	/// </summary>
	public enum ERecordPosition
	{
		/// <summary>
		/// Первая запись.
		/// </summary>
		/// <remarks> Первая запись в периоде.</remarks>
		First,

		/// <summary>
		/// Последняя запись.
		/// </summary>
		/// <remarks> Последняя запись в периоде.</remarks>
		Last,
	}

	/// <summary>
	/// Репозиторий архивных значений.
	/// </summary>
	/// <remarks>
	/// Кастомизированный репозиторий для работы с архивными значениями.
	/// </remarks>
	public interface IArchiveRepository : IDisposable
	{
		/// <summary>
		/// Сохранить архивные значения.
		/// </summary>
		/// <param name="values">Архивные значения.</param>
		void SaveArchiveValues(IEnumerable<PropertyValue> values);

		/// <summary>
		/// Получить данные.
		/// </summary>
		/// <param name="propertyIds">Идентификаторы свойств.</param>
		/// <param name="dateStart">Дата начала.</param>
		/// <param name="dateEnd">Дата окончания.</param>
		/// <returns>Запрошенные данные.</returns>
		/// <remarks>
		/// Метод возвращает набор значений, ограниченный указанными временными рамками.
		/// </remarks>
		IEnumerable<PropertyValue> GetData(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd);

		/// <summary>
		/// Получить одно значение.
		/// </summary>
		/// <param name="propertyIds">Идентификаторы свойств.</param>
		/// <param name="dateStart">Дата начала.</param>
		/// <param name="dateEnd">Дата окончания.</param>
		/// <param name="position">Тип возвращаемой записи.</param>
		/// <returns>Запрошенные данные.</returns>
		/// <remarks>
		/// Метод возвращает значения согласно заданным параметрам. Параметр position определяет первую или последнюю запись.
		/// </remarks>
		IEnumerable<PropertyValue> GetOneForPeriod(Guid[] propertyIds, DateTime? dateStart, DateTime? dateEnd, ERecordPosition position);

		/// <summary>
		/// Получить список идентификаторов сущностей.
		/// </summary>
		/// <returns>Список идентификаторов сущностей.</returns>
		List<Guid> GetArchivedIDs();

		/// <summary>
		/// Удалить архивы по идентификаторам.
		/// </summary>
		/// <param name="propertyIDs"> Перечень идентификаторов свойств.</param>
		int DropArchivesById(IEnumerable<Guid> propertyIDs);

		/// <summary>
		/// Удалить архивы по периоду.
		/// </summary>
		/// <param name="periodInDays">Временной период.</param>
		/// <param name="maxArchCount">Максимальное количество архивов.</param>
		int DropArchivesByPeriod(double periodInDays, double maxArchCount);

		/// <summary>
		/// Сжатие базы данных.
		/// </summary>
		void DoShrinkDatabase();

		/// <summary>
		/// Количество архивов.
		/// </summary>
		/// <returns> Количество архивов.</returns>
		ulong GetArchiveCount();
	}
}
