/*
 * Turns the connector's incoming node-change and node-description-change callbacks into the public
 * NodesChanged and NodeDescriptionsChanged events, passing the change array and the sender id
 * through unchanged.
 */
using System;
using MinoVel.Entities;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Bus;

using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class TreeClient : TreeConnector, ITreeClient
    {
        public TreeClient(string name, string id = null)
            : base(name, id)
        {
        }
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler<NodesChangedEventArgs> NodesChanged = (s, e) => { };
        public event EventHandler<NodeDescriptionsChangedEventArgs> NodeDescriptionsChanged = (s, e) => { };

        protected override void OnNodesChanged(NodeChange[] cl, string sender)
        {
            NodesChanged(this, new NodesChangedEventArgs(cl, sender));
        }

        protected override void OnNodeDescriptionsChanged(NodeDescriptionChange[] cl, string sender)
        {
            NodeDescriptionsChanged(this, new NodeDescriptionsChangedEventArgs(cl, sender));
        }

        /// <summary>
        /// Adds no cleanup of its own beyond the base connector.
        /// </summary>
        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }
    }
}
