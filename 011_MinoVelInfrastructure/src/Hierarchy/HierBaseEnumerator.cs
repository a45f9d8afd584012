/*
 * Breadth-first enumerators over a hierarchy whose items expose Children; they yield the root
 * first and then each level in order. The base class keeps the current level as a list of sibling
 * collections and builds the next level while it walks this one. Subclasses only choose what each
 * visited item becomes: its Data, the item itself, or a HierarchyWrapper whose EnumerateChildren
 * flag can prune a subtree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.Hierarchy
{
	/// <summary>
	/// Базовый класс итератора для обхода иерархии, представленной в виде <see cref="IHierarchable&lt;THier&gt;"/> 
	/// для поддержки IEnumerable интерфейса и его производных.
	/// Обход является рекурсивным и производится в ширину
	/// </summary>
	/// <typeparam name="THier">Тип элемента иерархии</typeparam>
	internal abstract class HierBaseEnumerator<THier, TResult> : IEnumerator<TResult>
		where THier : IHierarchable<THier>
		where TResult : class
	{
		protected HierBaseEnumerator(THier source)
		{
			_source = source;
			// Reset primes the first level with a one-element collection that holds the source, so
			// the first MoveNext yields the source itself.
			Reset();
		}

		private THier _source;
		/// <summary>
		/// Sibling collections of the level being walked, together with the enumerators over that
		/// list and over the collection in progress.
		/// </summary>
		private List<IEnumerable<THier>> _currentCollection;
		private IEnumerator<IEnumerable<THier>> _currentCollectionEnumerator;
		private IEnumerator<THier> _currentEnumerator;
		/// <summary>
		/// Children collections gathered from items of the current level; this list becomes the
		/// current level once that level runs out.
		/// </summary>
		private List<IEnumerable<THier>> _nextCollection;
		private THier _currentHier;

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			// Children of the item returned by the previous call are queued only now, so a
			// consumer can still change that result, for example by clearing EnumerateChildren on
			// a wrapper, before its subtree is scheduled. Items without children, or whose result
			// is null, add nothing.
			if (_currentHier != null && Current != null && _currentHier.Children != null && _currentHier.Children.Any() && CanEnumChildren(Current))
			{
				_nextCollection.Add(_currentHier.Children);
			}

			// Tries the rest of the current collection, then the next sibling collection, then the
			// next level, and ends when no level remains. Example: a root with children A and B,
			// where A has child C, yields root, A, B, C.
			if (!(_currentEnumerator.MoveNext() || (MoveNextColletion() || MoveNextAncestorLevel()) && _currentEnumerator.MoveNext()))
			{
				return false;
			}

			_currentHier = _currentEnumerator.Current;
			Current = CreateResult(_currentHier);

			return true;
		}

		protected abstract TResult CreateResult(THier item);

		public void Reset()
		{
			_nextCollection = new List<IEnumerable<THier>>
			{
				new[] {_source}
			};

			MoveNextAncestorLevel();
		}

		private bool MoveNextColletion()
		{
			if (_currentCollectionEnumerator.MoveNext())
			{
				_currentEnumerator = _currentCollectionEnumerator.Current.GetEnumerator();
				return true;
			}
			return false;
		}

		private bool MoveNextAncestorLevel()
		{
			if (!_nextCollection.Any())
			{
				return false;
			}

			_currentCollection = _nextCollection;
			_nextCollection = new List<IEnumerable<THier>>();
			_currentCollectionEnumerator = _currentCollection.GetEnumerator();
			return MoveNextColletion();
		}

		public TResult Current { get; private set; }

		object IEnumerator.Current
		{
			get { return Current; }
		}

		/// <summary>
		/// Hook that decides whether a visited result's children are queued; the base always allows
		/// it.
		/// </summary>
		protected virtual bool CanEnumChildren(TResult item)
		{
			return true;
		}
	}

	internal class HierDataEnumerator<TData, THier> : HierBaseEnumerator<THier, TData>
		where TData : class
		where THier : IHierarchableData<TData, THier>
	{
		public HierDataEnumerator(THier source) : base(source) {}

		protected override TData CreateResult(THier item)
		{
			// Yields the item's Data; when that Data is null, the item's children are not queued.
			return item.Data;
		}
	}

	internal class HierEnumerator<THier> : HierBaseEnumerator<THier, THier>
		where THier : class, IHierarchable<THier>
	{
		public HierEnumerator(THier source) : base(source){}

		protected override THier CreateResult(THier item)
		{
			return item;
		}
	}

	internal class HierWrapperEnumerator<THier> : HierBaseEnumerator<THier, HierarchyWrapper<THier>>
		where THier : class, IHierarchable<THier>
	{
		public HierWrapperEnumerator(THier source) : base(source) {}

		protected override HierarchyWrapper<THier> CreateResult(THier item)
		{
			return new HierarchyWrapper<THier>(item);
		}

		/// <summary>
		/// Follows the wrapper's flag, which starts true and can be set false by the consumer to
		/// skip that subtree.
		/// </summary>
		protected override bool CanEnumChildren(HierarchyWrapper<THier> item)
		{
			return item.EnumerateChildren;
		}
	}
}
