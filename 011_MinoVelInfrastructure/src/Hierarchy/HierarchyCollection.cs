/*
 * Lazy enumerable views over a hierarchy that create a fresh breadth-first enumerator for each
 * enumeration and pick the enumerator type from the requested result type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Hierarchy
{
	internal class HierarchyCollection<TChild, TResult> : IEnumerable<TResult>
		where TChild : class, IHierarchable<TChild>
		where TResult : class
	{
		public HierarchyCollection(IHierarchable<TChild> src)
		{
			_source = src;
		}

		private readonly IHierarchable<TChild> _source;

		public IEnumerator<TResult> GetEnumerator()
		{
			IEnumerator<TResult> res = null;
			// A result type equal to the node type yields the nodes themselves, and
			// HierarchyWrapper of the node type yields wrappers; any other type throws
			// ArgumentException when enumeration starts, not at construction.
			if (typeof(TResult) == typeof(TChild))
			{
				// The source is cast with as, so a source that is not a TChild reaches the
				// enumerator as null.
				res = new HierEnumerator<TChild>(_source as TChild) as IEnumerator<TResult>;
			}
			if (typeof(TResult) == typeof(HierarchyWrapper<TChild>))
			{
				res = new HierWrapperEnumerator<TChild>(_source as TChild) as IEnumerator<TResult>;
			}

			if (res == null)
			{
				throw new ArgumentException("Результирующий тип не соответствует заданному");
			}

			return res;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Applies action to each item in traversal order; because the root is always yielded, a
		/// null action throws on the first item.
		/// </summary>
		public void ForEach(Action<TResult> action)
		{
			foreach (var item in this)
			{
				action(item);
			}
		}
	}

	internal class HierarchyDataCollection<TData, TChild, TResult> : IEnumerable<TResult>
		where TData : class
		where TChild : class, IHierarchableData<TData, TChild>
		where TResult : class
	{
		public HierarchyDataCollection(IHierarchableData<TData, TChild> src)
		{
			_source = src;
		}

		private readonly IHierarchable<TChild> _source;

		public IEnumerator<TResult> GetEnumerator()
		{
			IEnumerator<TResult> res = null;
			// Only TData is supported as the result type here, and it yields each node's Data.
			if (typeof(TResult) == typeof(TData))
			{
				res = new HierDataEnumerator<TData, TChild>(_source as TChild) as IEnumerator<TResult>;
			}

			if (res == null)
			{
				throw new ArgumentException("Результирующий тип не соответствует заданному");
			}

			return res;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void ForEach(Action<TResult> action)
		{
			foreach (var item in this)
			{
				action(item);
			}
		}
	}
}
