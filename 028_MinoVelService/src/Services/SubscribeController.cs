/*
 * Keeps a static in-memory index of live subscriptions and pushes changed property values to the
 * clients subscribed to them. Two maps are kept in step under one lock. UserSubscribes holds each
 * client's subscription descriptors. PropertySubscribes holds, for each property id, the
 * per-client subscriber objects that AddToSubscribeInfo gets from the descriptor's
 * PrepareSubscribes. When WebCache raises ValuesChanged, OnDataReceived finds each value's
 * property, builds one notification per subscriber type and queues it to each subscriber's client
 * through EventHub. RemoveFromSubscibeInfo and UnsubscribeClient undo the registration and drop
 * property entries left with no subscribers.
 */
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MinoVel.Service.Models.Subscribe;

namespace MinoVel.Service.Services
{
    public sealed class ValidateLoginArgs
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public bool OnlyLogin { get; set; }
    }

    public class SubscribeController : BaseController
    {
        /// <summary>
        /// Maps a property id to the subscriber objects of every client watching it; an entry is
        /// created on the first subscribe and removed once its subscriber list is empty.
        /// </summary>
        private static readonly Dictionary<Guid, PropertySubscribeContext> PropertySubscribes =
            new Dictionary<Guid, PropertySubscribeContext>();

        /// <summary>
        /// Maps a client id to that client's subscription descriptors, whose Props lists say which
        /// PropertySubscribes entries to visit on removal.
        /// </summary>
        private static readonly Dictionary<string, ConnectionSubscribeContext> UserSubscribes =
            new Dictionary<string, ConnectionSubscribeContext>();

        /// <summary>
        /// Both maps are plain dictionaries, and every method here reads or writes them only inside
        /// this lock.
        /// </summary>
        private static readonly object ContextSubscribeLocker = new object();

        private static readonly ILog _logger = LogManager.GetLogger("SubscribeController");

        /// <summary>
        /// Runs once when the type is first used, so value changes reach OnDataReceived from then
        /// on.
        /// </summary>
        static SubscribeController()
        {
            WebCache.ValuesChanged += DataClient_ValuesChanged;
            IdentityStore.SecurityChanged += IdentityStore_OnSecurityChanged;
            WebCache.SecurityChange += WebCache_SecurityChange;
        }

        private static void WebCache_SecurityChange(object sender, EventArgs e)
        {
        }

        private static void IdentityStore_OnSecurityChanged(object sender, Guid e)
        {
        }

        private static void DataClient_ValuesChanged(object sender, ValuesChangedArgs e)
        {
            OnDataReceived(e.PropertyValues);
        }

        private static void OnDataReceived(IEnumerable<PropertyValue> data)
        {
            // Notifications are gathered per client inside the lock and handed to EventHub only
            // after the lock is released.
            var notifies = new Dictionary<string, List<ClientNotify>>();
            lock (ContextSubscribeLocker)
            {
                foreach (var propertyValue in data)
                {
                    if (PropertySubscribes.TryGetValue(propertyValue.PropertyId, out var propertySubscribe))
                    {
                        // The first subscriber of each runtime type stands for its whole group, so
                        // ChangeModel runs once per type, not once per client. For example, three
                        // clients with type A and one with type B on the same property give two
                        // ChangeModel calls and four queued notifications.
                        var groups = propertySubscribe.Subscribers.GroupBy(s => s.GetType());
                        foreach (var subGroup in groups)
                        {
                            var representSubscribe = subGroup.First();

                            var notify = representSubscribe.ChangeModel(propertyValue, WebCache,
                                SecurityProvider); //Данные для клиента

                            // A null result sends nothing for that type; otherwise the same notify
                            // object is queued under each subscriber's ClientId.
                            if (notify != null)
                                foreach (var subscriber in subGroup)
                                    notifies.AddOrUpdateCollection(subscriber.ClientId, notify);
                        }
                    }
                }
            }

            foreach (var notifyRow in notifies)
            {
                foreach (var notify in notifyRow.Value)
                    EventHub.AddNotify(notifyRow.Key, notify);
            }
        }


        /// <summary>
        ///     Добавление подписки
        /// </summary>
        /// <param name="clientId">Id клиента</param>
        /// <param name="user">Пользователь - владелец подписки</param>
        /// <param name="sdb">Подписка</param>
        /// <returns>Начальное состояние подписки</returns>
        internal static object AddToSubscribeInfo<TPropSubscribe>(string clientId, IUser user,
            SubscribeDescBase<TPropSubscribe> sdb)
            where TPropSubscribe : PropertySubscribeBase
        {
            object subscribeInfo;
            lock (ContextSubscribeLocker)
            {
                // A client's context is created on its first subscription.
                if (!UserSubscribes.TryGetValue(clientId, out var usContext))
                {
                    usContext = new ConnectionSubscribeContext();
                    UserSubscribes.Add(clientId, usContext);
                }

                usContext.Subscribes.Add(sdb);
                var propIds = new List<Guid>();
                // PrepareSubscribes yields subscribers grouped by property id and sets
                // subscribeInfo, the initial state returned to the caller. Each group is appended
                // to that property's context, which is created on first use.
                foreach (var subGroup in
                    sdb.PrepareSubscribes(WebCache, SecurityProvider, user, clientId, out subscribeInfo))
                {
                    if (!PropertySubscribes.TryGetValue(subGroup.Key, out var pSubs))
                    {
                        pSubs = new PropertySubscribeContext();
                        PropertySubscribes.Add(subGroup.Key, pSubs);
                    }

                    pSubs.Subscribers.AddRange(subGroup);
                    propIds.Add(subGroup.Key);
                }

                // Props records exactly which property ids were registered, so removal visits only
                // those entries.
                sdb.Props = propIds;
            }

            return subscribeInfo;
        }

        /// <summary>
        ///     Удаление подписки из информации о подписках
        /// </summary>
        /// <param name="clientId">Id клиента</param>
        /// <param name="sdb">Подписка</param>
        internal static void RemoveFromSubscibeInfo<TPropSubscribe>(string clientId, SubscribeDescBase<TPropSubscribe> sdb)
            where TPropSubscribe : PropertySubscribeBase
        {
            lock (ContextSubscribeLocker)
            {
                if (!UserSubscribes.TryGetValue(clientId, out var usContext))
                    return;
                // Lookup uses Equals, so an equal descriptor, not necessarily the same instance,
                // selects the stored one, and that stored descriptor's Props drives the cleanup.
                var thisSubscribe = usContext.Subscribes.FirstOrDefault(t => t.Equals(sdb));
                if (thisSubscribe == null)
                    return;
                usContext.Subscribes.Remove(thisSubscribe);
                if (thisSubscribe.Props != null)
                    foreach (var propId in thisSubscribe.Props)
                    {
                        if (PropertySubscribes.TryGetValue(propId, out var psContext))
                        {
                            // Only the first matching subscriber of this type for this client is
                            // removed from each property. A client holding two subscriptions of
                            // the same type on one property keeps the other.
                            psContext.Subscribers.RemoveFirst(s => s is TPropSubscribe && s.ClientId == clientId);
                            // Empty property entries are dropped, so OnDataReceived no longer
                            // finds properties that nobody watches.
                            if (!psContext.Subscribers.Any())
                                PropertySubscribes.Remove(propId);
                        }
                    }
            }
        }

        /// <summary>
        ///     Удаление подписки для клиента
        /// </summary>
        /// <param name="clientId"></param>
        internal static void UnsubscribeClient(string clientId)
        {
            lock (ContextSubscribeLocker)
            {
                if (!UserSubscribes.TryGetValue(clientId, out var pContext))
                    return;
                // The client entry is removed first; the loop below still works from the local
                // context.
                UserSubscribes.Remove(clientId);
                foreach (var pSubscribe in pContext.Subscribes)
                    if (pSubscribe.Props != null)
                        foreach (var propId in pSubscribe.Props)
                        {
                            if (PropertySubscribes.TryGetValue(propId, out var psContext))
                            {
                                // Unlike single removal, every subscriber of this client on the
                                // property is removed, whatever its type.
                                psContext.Subscribers.RemoveAll(s => s.ClientId == clientId);
                                if (!psContext.Subscribers.Any())
                                    PropertySubscribes.Remove(propId);
                            }
                        }
            }
        }
    }
}
