/*
 * Base classes for subscription descriptions. A description builds, for one user and client id,
 * groups of property subscriptions keyed by property id; one overload also returns a response
 * object through an out parameter. The generic subclass records which PropertySubscribeBase
 * subtype it creates.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using Beldeno.Tools;
using MinoVel.Service.Tools;

namespace MinoVel.Service.Models.Subscribe
{
    abstract class SubscribeDescBase
    {
        /// <summary>
        /// PresSubscribeDesc returns an empty list, not null, when nothing can be subscribed, and
        /// sets response to the raw lookup result.
        /// </summary>
        public abstract IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider,
            IUser user, string clientId, out object response);

        public abstract IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, 
            IUser user, string clientId);

        /// <summary>
        /// для списка аларм
        /// </summary>
        public IEnumerable<Guid> Props { get; set; }
    }

    abstract class SubscribeDescBase<TPropSubs> : SubscribeDescBase
        where TPropSubs : PropertySubscribeBase
    {

        /// <summary>
        /// Reports typeof(TPropSubs), for example ValueSubscribe for PresSubscribeDesc.
        /// </summary>
        public Type PropertySubscribeType {
            get {
                return typeof(TPropSubs);
            }
        }
    }
}
