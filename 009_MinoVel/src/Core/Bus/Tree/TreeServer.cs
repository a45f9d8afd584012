/*
 * Exposes the connector's server-side callbacks as events. Subscription requests, node-change
 * requests and description subscriptions each become event args that are raised to handlers. For
 * the two subscription cases, whatever Changes the handlers fill in is returned to the connector
 * as the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Bus;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class TreeServer : TreeConnector, ITreeServer
    {
        public TreeServer(string name, string id = null) : base(name, id)
        {
        }
        /// <summary>
        /// Default empty handlers let each event here be raised without a null check.
        /// </summary>
        public event EventHandler<ClientSubscribedEventArgs> ClientSubscribed = (s, e) => { };

        /// <summary>
        /// The reply is whatever handlers left in new1.Changes after the event runs; with only the
        /// default empty handler it is the args' initial value.
        /// </summary>
        protected override IEnumerable<NodeChange> OnClientSubscribed(string senderId, IEnumerable<Guid> branches = null, ESubscribeType subscribeType = ESubscribeType.All)
        {
            var new1 = new ClientSubscribedEventArgs(senderId, branches, subscribeType);
            ClientSubscribed(this, new1);
            return new1.Changes;
        }
        public event EventHandler<NodesChangedEventArgs> ChangeNodesRequested = (s, e) => { };

        protected override void OnNodesChangeRequested(NodeChange[] changes, string sender)
        {
            ChangeNodesRequested(this, new NodesChangedEventArgs(changes, sender));
        }

        protected override NodeDescriptionChange[] OnClientSubscribedDescription(string serverId)
        {
            var args = new ClientDescriptionSubscribedEventArgs(serverId);
            ClientDescriptionSubscribed(this, args);
            return args.Changes.ToArray();
        }

        public event EventHandler<ClientDescriptionSubscribedEventArgs> ClientDescriptionSubscribed = (s, e) => { };


        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }
    }
}
