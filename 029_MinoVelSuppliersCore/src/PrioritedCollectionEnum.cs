using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Suppliers.Core
{
	/// <summary>
	/// Энумератор для коллекции с приоритетами.
	/// </summary>
	public class PrioritedCollectionEnum<T> : IEnumerator where T : class
	{
		#region Fields

		private readonly Dictionary<int, List<T>> _collection;
		private readonly int[] _priorities;
		private readonly List<T> _notPriorited;
		private readonly bool _desc;

		private int _currentPriorInd = -1;
		private List<T> _curList;
		private int _listIndex = -1;

		#endregion

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="collection"></param>
		/// <param name="notPriorited"></param>
		/// <param name="desc"></param>
		public PrioritedCollectionEnum(Dictionary<int, List<T>> collection, List<T> notPriorited,
			bool desc)
		{
			_collection = collection;
			// Priority keys are snapshotted here; a group added after the enumerator is created is
			// never visited.
			_priorities = collection.Keys.ToArray();
			_notPriorited = notPriorited;
			_desc = desc;

			if (_desc)
				Array.Sort(_priorities, SortPrioritiesDesc);
			else
				Array.Sort(_priorities, SortPrioritiesAsc);
		}

		#region Реализация IEnumerator

		object IEnumerator.Current => Current;

		/// <summary>
		/// Получить текущий токен.
		/// </summary>
		public T Current
		{
			get
			{
				try
				{
					// Before the first MoveNext _curList is null, which throws
					// NullReferenceException rather than InvalidOperationException.
					return _curList[_listIndex];
				}
				catch (ArgumentOutOfRangeException)
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// Перейти к следующему элементу.
		/// </summary>
		/// <returns></returns>
		public bool MoveNext()
		{
			_listIndex++;

			//Проверяем не закончился ли список с приоритетом
			if (_curList == null || (_listIndex >= _curList.Count && _curList != _notPriorited))
			{
				//Получаем новый список
				_currentPriorInd++;
				_listIndex = 0;
				// After the last priority group comes the unprioritized list. For priorities {5,
				// 1} ascending the order is 1, 5, then the unprioritized items.
				_curList = _currentPriorInd >= _priorities.Length
					? _notPriorited
					: _collection[_priorities[_currentPriorInd]];
			}

			// Дошли ли до конца списка
			return _currentPriorInd < _priorities.Length || _listIndex < _curList.Count;
		}

		/// <summary>
		/// Сбросить индекс.
		/// </summary>
		public void Reset()
		{
			_currentPriorInd = -1;
			_listIndex = -1;
			_curList = null;
		}

		#endregion

		#region Внутренние методы

		private static int SortPrioritiesAsc(int pr1, int pr2)
		{
			// This never returns 0, so equal keys do not compare as equal; the dictionary keys are
			// unique, so equal keys never occur.
			return pr1 <= pr2 ? -1 : 1;
		}

		private static int SortPrioritiesDesc(int pr1, int pr2)
		{
			return pr1 >= pr2 ? -1 : 1;
		}

		#endregion
	}
}
