/*
 * Client-side tree connector: each public method wraps its arguments in a Message whose type
 * string (DataRequest, Subscribe, Unsubscribe, ChangeNodesRequest) is what TreeBus switches on,
 * and hands it to RaiseSendMessage. Requests return the Task carried by their TreeRequestArgs, and
 * changes pushed by the bus arrive through NodesChanged.
 */
namespace MinoVel.Bus.Tree
{
	using MinoVel.Bus.Common;
	using MinoVel.Core.Bus.Common;
	using MinoVel.Core.Bus.Tree;
	using MinoVel.Core.Bus.Tree.TreeProtocol;
	using MinoVel.Core.Common;
	using MinoVel.Entities.Common;
	using MinoVel.Infrastructure.Communication;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	internal class TreeClient : TreeConnector, ITreeClient
	{
		public TreeClient(string name, string id = null) : base(name, id) {}

		protected override void OnNodesChanged(IConnectionDescription sender, NodesChangedArgs args)
		{
			// Copying the delegate to a local means a handler removed between the null check and
			// the call cannot cause a NullReferenceException.
			var evnt = NodesChanged;
			if (evnt != null)
			{
				evnt(sender, args);
			}
		}

		public Task<TreeResponse> RequestNodes(ENodeContent nodeContent, bool branch, params string[] tags)
		{
			return RequestEntities(new NodeByTags(branch, nodeContent, tags));
		}

		public Task<TreeResponse> RequestEntities(params TreeRequestItemBase[] reqItems)
		{
			var args = new TreeRequestArgs(reqItems, SetResponseStrategy.ThreadPool);
			var message = new Message<TreeRequestArgs>("DataRequest", args);

			// The same args object travels in the message, so the returned Task is tied to this
			// request.
			RaiseSendMessage(message);

			return args.Task;
		}

		public Task<TreeResponse> RequestEntities(IEnumerable<TreeRequestItemBase> reqItems)
		{
			return RequestEntities(reqItems.ToArray());
		}

		public Task<TreeResponse> RequestEntities(CancellationToken token, params TreeRequestItemBase[] reqItems)
		{
			var args = new TreeRequestArgs(reqItems, token, SetResponseStrategy.ThreadPool);
			var message = new Message<TreeRequestArgs>("DataRequest", args);

			RaiseSendMessage(message);

			return args.Task;
		}

		public event EventHandler<NodesChangedArgs> NodesChanged;

		public void SubscribeNodes(ENodeContent subscribeType, Guid[] nodes)
		{
			// An empty array is rejected too; SubscribeAll covers all nodes.
			if (nodes == null || !nodes.Any())
			{
				throw new ArgumentNullException("nodes");

			}
			var subs = new Message<SubscribeArgs>("Subscribe", new SubscribeArgs(nodes, subscribeType));
			RaiseSendMessage(subs);
		}

		public void SubscribeBranch(ENodeContent subscribeType, string hierarchyPath)
		{
			if (string.IsNullOrEmpty(hierarchyPath))
			{
				throw new ArgumentNullException("hierarchyPath");

			}
			var subs = new Message<SubscribeArgs>("Subscribe", new SubscribeArgs(hierarchyPath, subscribeType));
			RaiseSendMessage(subs);
		}

		public void SubscribeAll(ENodeContent subscribeType)
		{
			// Sends only a type, which TreeBus sets on the context; it means every node only while
			// no ids or branches remain from earlier subscriptions.
			var subs = new Message<SubscribeArgs>("Subscribe", new SubscribeArgs(subscribeType));
			RaiseSendMessage(subs);
		}

		public virtual void SendChangeRequest(NodeDomainOperation[] changes, Guid userId)
		{
			if (changes == null)
			{
				throw new ArgumentNullException("changes");
			}

			var req = new Message<ChangeNodesRequestArgs>("ChangeNodesRequest",
				new ChangeNodesRequestArgs(changes, userId));
			RaiseSendMessage(req);
		}

		public virtual void SendChangeRequest(NodeDomainOperation change, Guid userId)
		{
			SendChangeRequest(new[] { change }, userId);
		}

		/// <summary>
		/// The bus reads SubscribeArgs from unsubscribe messages; args without ids mean all.
		/// </summary>
		public virtual void Unsubscribe(Guid[] nodes)
		{
			// TreeBus removes the given ids and resets the type to None once no ids or branches
			// remain.
			var unsubscribe = new Message<SubscribeArgs>("Unsubscribe", new SubscribeArgs(nodes));
			RaiseSendMessage(unsubscribe);
		}

		public virtual void UnsubscribeAll()
		{
			// Clears all ids, branches and the type on the bus side.
			var unsubscribe = new Message<SubscribeArgs>("Unsubscribe", new SubscribeArgs());
			RaiseSendMessage(unsubscribe);
		}
	}
}
