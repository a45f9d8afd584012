/*
 * Describes a client subscription to one presentation of one node. GetPresProp resolves the node
 * and its template root through IWebCache with the user's access keys and requires Read on both
 * and on the presentation; it then asks PresentationHelper for the presentation's properties.
 * PrepareSubscribes turns each resulting PresPropValue into a ValueSubscribe that carries that
 * entry's format, grouped by property id.
 */
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Service.Tools;

namespace MinoVel.Service.Models.Subscribe
{
    class PresSubscribeDesc : SubscribeDescBase<ValueSubscribe>
    {

        public PresSubscribeDesc(Guid presId, Guid nodeId)
        {
            PresId = presId;
            NodeId = nodeId;
        }

        public Guid PresId { get; private set; }

        public Guid NodeId { get; private set; }
        /// <summary>
        /// Returns null as soon as any step fails: the node is unknown, the node lacks Read, it has
        /// no presentations, the template root is missing or lacks Read, or the presentation is
        /// missing or not readable. The permission variable is reused, so the second check reads
        /// the root's permissions.
        /// </summary>
        public static Dictionary<string, object> GetPresProp(Guid nodeId, Guid presId, IWebCache webCache, IUser user)
        {

            EPermissionType permission;
            var node = webCache.FindNode(nodeId, user.AccessKeys, out permission);
            if (node == null)
                return null;

            if (!permission.HasFlag(EPermissionType.Read))
                return null;

            if (node.Presentations == null)
                return null;

            var root = webCache.FindTemplateRoot(node.Id, user.AccessKeys, out permission);
            if (root == null)
                return null;

            if (!permission.HasFlag(EPermissionType.Read))
                return null;

            var pres = node.Presentations.FirstOrDefault(p => p.Id == presId);
            if (pres == null || !pres.IsAllowed(EPermissionType.Read, user.AccessKeys))
                return null;


            // Both branches are built with the same access keys; FindPresProps receives the node's
            // branch first and the template root's branch second.
            var branch = webCache.CreateAllowedBranch(node.Id, user.AccessKeys);
            var rootBranch = webCache.CreateAllowedBranch(root.Id, user.AccessKeys);

            return PresentationHelper.FindPresProps(pres,
                branch,
                rootBranch);

        }

        public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId, out object response)
        {

            var presProps = GetPresProp(NodeId, PresId, webCache, user);
            response = presProps;
            // response receives the raw dictionary, null included, before any empty result is
            // returned.
            if (presProps == null)
                return new List<IGrouping<Guid, PropertySubscribeBase>>();

            // Only values of type PresPropValue are subscribed and other entries are skipped; two
            // entries for the same property form one group with two subscribers.
            var values = from ppv in presProps.Values.OfType<PresPropValue>()
                         group new ValueSubscribe(clientId, ppv.Format) by ppv.PropertyId;

            return values;

        }
        public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId)
        {
            var presProps = GetPresProp(NodeId, PresId, webCache, user);
            if (presProps == null)
                return new List<IGrouping<Guid, PropertySubscribeBase>>();

            var values = from ppv in presProps.Values.OfType<PresPropValue>()
                         group new ValueSubscribe(clientId, ppv.Format) by ppv.PropertyId;

            return values;
        }

        /// <summary>
        /// Equality needs the same runtime type and the same PresId; NodeId is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PresSubscribeDesc)obj);
        }
        protected bool Equals(PresSubscribeDesc other)
        {
            return PresId.Equals(other.PresId);
        }

        public override int GetHashCode()
        {
            // The hash multiplies PresId's hash by 397 and XORs in NodeId's hash; unchecked lets
            // the multiplication wrap around instead of throwing.
            unchecked
            {
                return (PresId.GetHashCode() * 397) ^ NodeId.GetHashCode();
            }
        }
    }
}
