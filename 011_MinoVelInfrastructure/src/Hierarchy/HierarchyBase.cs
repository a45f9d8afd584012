/*
 * Base tree node that holds a non-null data value and an ordered list of children typed as the
 * concrete node class. Adding a child sets its parent link, and cloning copies the whole subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.Hierarchy
{
	public abstract class HierarchyBase<TData, THier> : ICloneable, IHierarchableData<TData, THier>
		where TData : class
		where THier : HierarchyBase<TData, THier>
	{
		protected HierarchyBase()
		{
			// Throws when THier is this base type itself rather than a concrete subclass.
			if (typeof(HierarchyBase<TData, THier>) == typeof(THier))
			{
				throw new ArgumentException("Тип вложенных объектов должен совпадать с типом иерархии");
			}
		}

		public IEnumerable<THier> Children
		{
			get { return _children; }
		}

		public THier Parent { get; private set; }

		private readonly List<THier> _children = new List<THier>();

		private TData _data;

		public TData Data
		{
			get { return _data; }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				_data = value;
			}
		}

		public bool HasItems
		{
			get { return _children.Any(); }
		}

		public void AddItem(THier item)
		{
			_children.Add(item);
			// Parent is set here only; RemoveItem and ClearItems do not touch a child's Parent.
			item.Parent = this as THier;
		}

		public bool RemoveItem(THier item)
		{
			return _children.Remove(item);
		}

		public void AddRange(IEnumerable<THier> items)
		{
			if (items == null)
			{
				return;
			}
			foreach (var item in items)
			{
				AddItem(item);
			}
		}

		public void ClearItems()
		{
			_children.Clear();
		}
		
		public object Clone()
		{
			return CloneHierarchy();
		}

		public HierarchyBase<TData, THier> CloneHierarchy()
		{
			// Creates the copy from the runtime type through Activator, which requires a public
			// parameterless constructor on that type.
			var clone = Activator.CreateInstance(GetType()) as HierarchyBase<TData, THier>;
			if (clone == null)
			{
				throw new NullReferenceException();
			}

			// Data is copied through CloneData, then each child is cloned recursively and
			// attached, so the copy shares no nodes with the original.
			clone.Data = CloneData(Data);

			foreach (var item in Children.Select(c => (c.CloneHierarchy() as THier)))
			{
				clone.AddItem(item);
			}

			return clone;
		}


		protected virtual TData CloneData(TData data)
		{
			// Data that implements ICloneable gets its own copy; any other data is shared by
			// reference between the original and the clone.
			if (data is ICloneable)
			{
				return (data as ICloneable).Clone() as TData;
			}
			return data;
		}

		public override string ToString()
		{
			if(Data != null)
				return Data.ToString();
			return base.ToString();
		}
	}
}
