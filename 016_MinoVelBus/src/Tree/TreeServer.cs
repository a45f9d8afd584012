/*
 * Server side of the tree protocol: it sends Publish, Unpublish and NodesChanged messages through
 * RaiseSendMessage and exposes incoming node requests and change requests as public events.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Tree;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;
using TreeProtocol = MinoVel.Core.Bus.Tree.TreeProtocol;
using System.Linq;

namespace MinoVel.Bus.Tree
{
	class TreeServer : TreeConnector, ITreeServer
	{
		public TreeServer(string name, string id = null)
			: base(name, id)
		{
		}

		/// <summary>
		/// Each event starts with an empty handler, so the overrides below can invoke them without
		/// a null check.
		/// </summary>
		public event EventHandler<TreeProtocol.TreeRequestArgs> NodeRequested = (_, _2) => { };

		public event EventHandler<ChangeNodesRequestArgs> ChangeNodesRequested = (_, _2) => { };

		protected override void OnNodesChangeRequested(IConnectionDescription sender, ChangeNodesRequestArgs args)
		{
			this.ChangeNodesRequested(sender, args);
		}

		protected override void OnNodesRequest(IConnectionDescription sender, TreeProtocol.TreeRequestArgs args)
		{
			this.NodeRequested(sender, args);
		}

		public void PublishAllNodes()
		{
			// PublishAllNodes and UnpublishAllNodes send no id list, while the id variants skip
			// null or empty arrays.
			this.RaiseSendMessage(new Message("Publish"));
		}

		public void PublishNodes(Guid[] nodeids)
		{
			if (nodeids == null || !nodeids.Any())
				return;

			this.RaiseSendMessage(new Message<IEnumerable<Guid>>("Publish", nodeids));
		}

		public void UnpublishNodes(Guid[] nodeIds)
        {
            if (nodeIds == null || !nodeIds.Any())
                return;

            this.RaiseSendMessage(new Message<IEnumerable<Guid>>("Unpublish", nodeIds));
        }

		public void UnpublishAllNodes()
		{
			this.RaiseSendMessage(new Message("Unpublish"));
		}

		public void SendChanges(Core.Common.NodeChange[] changes, Guid userId)
		{
			// Only null is skipped; an empty change array is still sent, with the user id packed
			// alongside the changes in NodesChangedArgs.
			if (changes == null)
				return;
			var args = new NodesChangedArgs(changes, userId);
			var message = new Message<NodesChangedArgs>("NodesChanged", args);
			this.RaiseSendMessage(message);
		}
	}
}
