/*
 * Generic tree node that is built through Create from a non-null item and optional children.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Hierarchy
{
	public class HierarchyItem<T> : HierarchyBase<T, HierarchyItem<T>>
		where T : class 
	{
		protected HierarchyItem()
		{
		}

		public static HierarchyItem<T> Create(T item, IEnumerable<HierarchyItem<T>> children = null)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// Children are attached through AddRange, which sets each child's Parent to the new
			// node.
			var res = new HierarchyItem<T>{ Data = item };
			if (children != null)
			{
				res.AddRange(children);
			}
			return res;
		}
	}
}
