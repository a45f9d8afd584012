using System.Collections;
using System.Collections.Generic;

namespace MinoVel.Suppliers.Core
{
	/// <summary>
	/// Коллекция элементов с приоритетами.
	/// </summary>
	public class PrioritedCollection<T> : IEnumerable where T : class
	{
		#region Fields

		/// <summary>
		/// Items with a priority are grouped by that priority value; insertion order is kept within
		/// each group.
		/// </summary>
		private readonly Dictionary<int, List<T>> _collection = new Dictionary<int, List<T>>();
		/// <summary>
		/// Items added without a priority are enumerated after all prioritized groups, in insertion
		/// order.
		/// </summary>
		private readonly List<T> _notPriorited = new List<T>();
		private readonly bool _desc;

		#endregion

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="desc"></param>
		public PrioritedCollection(bool desc = false)
		{
			_desc = desc;
		}

		/// <summary>
		/// Добавить элемент с приоритетом.
		/// </summary>
		/// <param name="priority"></param>
		/// <param name="value"></param>
		public void Add(int? priority, T value)
		{
			// A null priority sends the item to the unprioritized tail instead of creating a
			// group.
			if (!priority.HasValue)
			{
				Add(value);
				return;
			}

			List<T> list;
			if (!_collection.TryGetValue(priority.Value, out list))
			{
				list = new List<T>();
				_collection.Add(priority.Value, list);
			}
			list.Add(value);
		}

		/// <summary>
		/// Добавить элемент.
		/// </summary>
		/// <param name="value"></param>
		public void Add(T value)
		{
			_notPriorited.Add(value);
		}

		#region Реализация IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Получить типизированный энумератор списка
		/// </summary>
		/// <returns></returns>
		public PrioritedCollectionEnum<T> GetEnumerator()
		{
			// The enumerator reads these live collections, so adding items while enumerating can
			// change or break the walk.
			return new PrioritedCollectionEnum<T>(_collection, _notPriorited, _desc);
		}

		#endregion

		/// <summary>
		/// Очистить список.
		/// </summary>
		public void Clear()
		{
			_collection.Clear();
			_notPriorited.Clear();
		}
	}
}
