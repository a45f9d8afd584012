/*
 * Extension methods that expose a hierarchy as lazy breadth-first sequences of nodes, wrappers or
 * data, plus searches that return the first match in that order, root included.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.Hierarchy
{
	public static class HierarchyHelper
	{
		public static IEnumerable<TData> GetCollectionData<TData, THier>(this IHierarchableData<TData, THier> hier) 
			where TData : class
			where THier : class, IHierarchableData<TData, THier>
		{
			// Returns a view, and nothing is walked until it is enumerated.
			return new HierarchyDataCollection<TData, THier, TData>(hier);
		}

		public static IEnumerable<THier> GetCollection<THier>(this IHierarchable<THier> hier)
			where THier : class, IHierarchable<THier>
		{
			return new HierarchyCollection<THier, THier>(hier);
		}
		
		public static IEnumerable<HierarchyWrapper<THier>> GetCollectionWrapper<THier>(this IHierarchable<THier> hier)
			where THier : class, IHierarchable<THier>
		{
			// A consumer can set EnumerateChildren to false on a yielded wrapper to skip its
			// descendants.
			return new HierarchyCollection<THier, HierarchyWrapper<THier>>(hier);
		}

		public static IHierarchable<THier> FindHier<THier>(this IHierarchable<THier> source, Func<IHierarchable<THier>, bool> predicate)
			where THier : class, IHierarchable<THier>
		{
			// Null arguments throw ArgumentNullException at once rather than during enumeration.
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}

			// Stops at the first match, so the remaining nodes are not visited; when matches sit
			// at different depths, the shallower one wins, and no match gives null.
			return source.GetCollection().FirstOrDefault(predicate);
		}

		public static TData FindData<TData, THier>(this IHierarchableData<TData, THier> source, Func<TData, bool> predicate) 
			where TData : class 
			where THier : class, IHierarchableData<TData, THier>
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}

			// Tests each node's Data rather than the node itself.
			return source.GetCollectionData().FirstOrDefault(predicate);
		}

		public static THier FindHier<TData, THier>(this IHierarchableData<TData, THier> source, Func<IHierarchableData<TData, THier>, bool> predicate) 
			where TData : class
			where THier : class, IHierarchableData<TData, THier>
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			if (predicate == null)
			{
				throw new ArgumentNullException("predicate");
			}

			// Searches the node sequence and casts the hit back to THier.
			return source.GetCollection().FirstOrDefault(predicate) as THier;
		}
	}
}
