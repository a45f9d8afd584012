/*
 * Holds one tree connector's subscription: a content type plus node ids and hierarchy-path
 * prefixes, where a set type with neither ids nor branches means every node. TreeBus edits it on
 * Subscribe and Unsubscribe and calls IsSubscribed for each changed node.
 */
namespace MinoVel.Bus.Tree
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using MinoVel.Entities.Common;
	using MinoVel.Entities.Main;

	internal class SubscribeContext
	{
		public SubscribeContext()
		{
			SubscribeType = ENodeContent.None;
			NodeIds = new Dictionary<Guid, int>();
			Branches = new List<string>();
		}

		public ENodeContent SubscribeType { get; internal set; }

		public Dictionary<Guid, int> NodeIds { get; internal set; }

		public bool IsSubscribedAll
		{
			get { return SubscribeType != ENodeContent.None && !NodeIds.Any() && !Branches.Any(); }
		}

		public List<string> Branches { get; set; }

		public bool IsSubscribed(Node node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}

			if (IsSubscribedAll)
			{
				return true;
			}

			if (NodeIds.Any() && NodeIds.ContainsKey(node.Id))
			{
				return true;
			}

			// Branches match by prefix: branch "A/B" matches path "A/B/C", and a node without a
			// path never matches a branch.
			return !string.IsNullOrEmpty(node.HierarchyPath) && Branches.Any(b => node.HierarchyPath.StartsWith(b));
		}
	}
}
