/*
 * Base for tree bus connectors: OnMessageReceived maps the DataRequest, NodesChanged and
 * ChangeNodesRequest types to virtual hooks that do nothing unless a subclass overrides them.
 * Every other type is ignored, as are null messages or senders. It also carries a published node
 * list with its lock object and a subscription context.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Tree;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;
using TreeProtocol = MinoVel.Core.Bus.Tree.TreeProtocol;

namespace MinoVel.Bus.Tree
{
	abstract class TreeConnector : BusConnectionBase
	{
		public readonly object PublishNodesLocker = new object();

		protected TreeConnector(string name, string id = null)
			: base(name, id)
		{
			// Both collections are created here, so neither is null for code that reads them.
			this.PublishedNodes = new List<Guid>();
			this.SubscribeContext = new SubscribeContext();
		}

		public SubscribeContext SubscribeContext { get; private set; }

		internal List<Guid> PublishedNodes { get; set; }

		protected override void OnMessageReceived(Message message, IBusConnection sender)
		{
			if (message == null || sender == null)
				return;

			switch (message.Type) {
				case "DataRequest":
					this.OnNodesRequest(sender, message.GetArgs<TreeProtocol.TreeRequestArgs>());
					break;
				case "NodesChanged":
					this.OnNodesChanged(sender, message.GetArgs<NodesChangedArgs>());
					break;
				case "ChangeNodesRequest":
					this.OnNodesChangeRequested(sender, message.GetArgs<ChangeNodesRequestArgs>());
					break;
			}
		}

		protected virtual void OnNodesChanged(IConnectionDescription sender, NodesChangedArgs args)
		{
		}

		protected virtual void OnNodesRequest(IConnectionDescription sender, TreeProtocol.TreeRequestArgs args)
		{
		}

		protected virtual void OnNodesChangeRequested(IConnectionDescription sender, ChangeNodesRequestArgs args)
		{
		}
	}
}
