/*
 * Connects a node to the bus for exchanging tree-node data, in both directions. Incoming messages
 * go through OnMessageReceived, which dispatches on the message type string. They are decoded into
 * NodeChange or NodeDescriptionChange arrays or Guid arrays, then handed to virtual hooks or
 * raised as events. Outgoing operations build a Message and pass it to RaiseSendMessage. A Publish
 * or Unpublish message without a Value means all nodes, and a Subscribe message without Nodes
 * means the whole tree. Subscriptions live in a dictionary keyed by connection id, with the "$all"
 * key as a fallback. Reads of that dictionary lock on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Protocol;


namespace MinoVel.Core.Bus.Tree
{
    /// <summary>
    /// Abstract base for both ends of a tree exchange. Subclasses supply the data by overriding
    /// OnClientSubscribed, OnClientSubscribedDescription, OnNodesChangeRequested, OnNodesChanged
    /// and OnNodeDescriptionsChanged.
    /// </summary>
    public abstract class TreeConnector : BusConnectionBase
    {
        /// <summary>
        /// Key for a subscription that applies to every connection. GetSubscribeType falls back to
        /// the entry under this key when a connection has no entry of its own.
        /// </summary>
        public const string All = "$all";

        protected TreeConnector(string name, string id = null)
            : base(name, id)
        {
            // Creates both collections at construction, so lookups and locks made straight after
            // construction do not meet a null reference.
            PublishedNodes = new List<Guid>();
            Subscribes = new Dictionary<string, SubscribeItem>();
        }

        /// <summary>
        /// Maps connection ids to subscriptions. Both readers below lock on this dictionary
        /// instance, so any other code that reads or writes it should lock the same object.
        /// </summary>
        internal Dictionary<string, SubscribeItem> Subscribes
        {
            get;
            set;
        }

        /// <summary>
        /// Вовращает подписку
        /// </summary>
        public SubscribeItem GetSubscribe(string connectionId)
        {
            SubscribeItem subscribe;
            // Looks up only the exact id, with no "$all" fallback. An unknown id leaves subscribe
            // at null, and that null is returned.
            lock (Subscribes)
                Subscribes.TryGetValue(connectionId, out subscribe);
            return subscribe;

        }

        /// <summary>
        /// Возвращает тип подписи
        /// </summary>
        public ESubscribeType GetSubscribeType(string connectionId)
        {
            SubscribeItem subscribe;
            lock (Subscribes)
            {
                // Tries the exact connection id first, then the "$all" entry. For example, if "c1"
                // has no entry and "$all" holds type X, the result is X. If neither entry exists,
                // the method returns None.
                if (Subscribes.TryGetValue(connectionId, out subscribe) || Subscribes.TryGetValue(All, out subscribe))
                    return subscribe.SubscribeType;
            }
            return ESubscribeType.None;
        }

        /// <summary>
        /// Список опубликованных Id узлов
        /// </summary>
        internal List<Guid> PublishedNodes { get; set; }

        /// <summary>
        /// Опубликованы ли все узлы
        /// </summary>
        public bool IsPublishedAllNodes { get; internal set; }

        #region Message handling

        protected override void OnMessageReceived(Message message, IBusConnection sender)
        {
            // Messages with no sender are ignored, because every handler needs sender.Id. Type
            // strings that match no case fall through the switch and nothing happens.
            if (message == null || sender == null) return;
            switch (message.Type)
            {
                case("ChangeNodesRequest"):
                    // Each DynamicData in Value is turned into a NodeChange. The array goes to
                    // OnNodesChangeRequested together with the requester's id. A message without
                    // Value is dropped.
                    var requests = message.Data.GetCollection<DynamicData>("Value");
                    if (requests == null) return;
                    OnNodesChangeRequested(requests.Select(NodeChange.FromDynamic).ToArray(), sender.Id);
                    break;
                case("Subscribe"):
                    // Nodes may come back null when the sender used SubscribeAll. The null is
                    // passed on to OnClientSubscribed unchanged.
                    var ids = message.Data.GetCollection<Guid>("Nodes");
                    var subscribeType = message.Data.GetInt("SubscribeType");
                    var subscribeTypeValue = ESubscribeType.All;
                    // A missing SubscribeType defaults to All. A present value is cast to the enum
                    // directly from its int.
                    if (subscribeType.HasValue)
                    {
                        subscribeTypeValue = (ESubscribeType)subscribeType.Value;
                    }
                    // A null result from the hook is replaced with an empty list, so a
                    // SubscribeResponse is sent even when it carries zero changes. The response
                    // carries the requester's ConnectionId.
                    var changes = OnClientSubscribed(sender.Id, ids, subscribeTypeValue) ?? new List<NodeChange>();
                    const string sType = "SubscribeResponse";
                    var sData = new DynamicData {{"Value", changes.Select(a => a.ToDynamic()).ToArray()}, {"ConnectionId", sender.Id}};
                    RaiseSendMessage(new Message(sType, sData));
                    break;
                case ("SubscribeDescription"):
                    var descriptions = OnClientSubscribedDescription(sender.Id) ?? new NodeDescriptionChange[0];
                    // Unlike Subscribe, SubscribeDescription sends no reply at all when the hook
                    // returns nothing.
                    if (descriptions.Any())
                    {
                        const string dType = "SubscribeDescriptionResponse";
                        var dData = new DynamicData {{"Value", descriptions.Select(a => a.ToDynamic())}, {"ConnectionId", sender.Id}};
                        RaiseSendMessage(new Message(dType, dData));                        
                    }
                    break;
                case("NodesChanged"):
                // The reply to this connector's own Subscribe is handled exactly like a broadcast
                // NodesChanged. An empty or missing Value never reaches OnNodesChanged.
                case("SubscribeResponse"):
                    var pl = message.Data.GetCollection<DynamicData>("Value");
                    if (pl != null)
                    {
                        var r1 = pl.Select(NodeChange.FromDynamic).ToArray();
                        if(r1.Any()) 
                            OnNodesChanged(r1, sender.Id);
                    }
                    break;
                case ("NodeDescriptionsChanged"):
                // Description replies and broadcasts share the same path.
                // OnNodeDescriptionsChanged is called only when at least one item was decoded.
                case ("SubscribeDescriptionResponse"):
                    var pPl = message.Data.GetCollection<DynamicData>("Value");
                    if (pPl != null)
                    {
                        var r3 = pPl.Select(NodeDescriptionChange.FromDynamic).ToArray();
                        if (r3.Any())
                            OnNodeDescriptionsChanged(r3, sender.Id);
                    }
                    break;
                case ("Unpublish"):
                    var q = message.Data.GetCollection<Guid>("Value");
                    // A missing Value reaches the event as null Ids, which is the form
                    // PublishAllNodes and UnpublishAllNodes send.
                    OnUnpublishNodes(q == null ? null : q.ToArray(), sender.Id);
                    break;
                case("Publish"):
                    var w = message.Data.GetCollection<Guid>("Value");
                    OnPublishNodes(w == null ? null : w.ToArray(), sender.Id);
                    break;
                case ("GetPublishedResponse"):
                    var e = message.Data.GetCollection<Guid>("Value");
                    // Unlike Publish and Unpublish, a null list is dropped later in
                    // OnGetPublishedNodesResponse, so no event fires.
                    OnGetPublishedNodesResponse(e == null ? null : e.ToArray(), sender.Id);
                    break;
            }
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to apply the decoded changes, which are
        /// never empty here.
        /// </summary>
        protected virtual void OnNodesChanged(NodeChange[] cl, string sender)
        {
            
        }

        protected virtual void OnNodeDescriptionsChanged(NodeDescriptionChange[] cl, string sender)
        {

        }

        #endregion


        #region Getter'a request

        /// <summary>
        /// Подписка на изменение в дереве
        /// </summary>
        /// <param name="subscribeType">Полный список подписки</param>
        /// <param name="nodes"></param>
        /// <param name="additionalInfo">дополнительные данные</param>
        public virtual void Subscribe(ESubscribeType subscribeType, Guid[] nodes, DynamicData additionalInfo = null)
        {
            // A null or empty array sends nothing. This stops an empty selection from being sent
            // as a Subscribe without Nodes, which the receiver would treat as the whole tree.
            if (nodes == null || !nodes.Any()) return;
            Message message = GetSubscribeMessage(subscribeType, nodes, additionalInfo: additionalInfo);
            RaiseSendMessage(message);
        }

        /// <summary>
        /// Подписка на изменение в дереве
        /// </summary>
        /// <param name="subscribeType">Полный список подписки</param>
        /// <param name="additionalInfo">дополнительные данные</param>
        public virtual void SubscribeAll(ESubscribeType subscribeType, DynamicData additionalInfo = null)
        {
            // Sends no Nodes key, so on the receiving side OnClientSubscribed gets null branches.
            Message message = GetSubscribeMessage(subscribeType, additionalInfo: additionalInfo);
            RaiseSendMessage(message);
        }

        /// <summary>
        /// Подписка на изменение описания элементов дерева
        /// </summary>
        public virtual void SubscribeForDescription(DynamicData additionalInfo = null)
        {
            // The caller's additionalInfo, when given, is the payload; otherwise the message
            // carries an empty DynamicData.
            var d = additionalInfo ?? new DynamicData();
            var m = new Message("SubscribeDescription", d);
            RaiseSendMessage(m);
        }

        /// <summary>
        /// Сообщить об изменениях.
        /// </summary>
        public virtual void SendChangeRequest(NodeChange[] changes, DynamicData additionalInfo = null)
        {
            if(changes==null) return;
            var d = additionalInfo ?? new DynamicData();
            // Keeps deletions that carry a non-empty NodeId, and any change that carries a Node.
            // For example, a NodeDeleted with Guid.Empty and no Node is dropped, as is any other
            // change with a null Node. The message is still sent when nothing survives.
            var fc = changes.Where(c=>(c.NodeChangeType=="NodeDeleted" && c.NodeId!=Guid.Empty) || c.Node!=null).ToList();
            d.AddOrUpdate("Value", fc.Select(c => c.ToDynamic()).ToList());
            var m = new Message("ChangeNodesRequest", d);
            RaiseSendMessage(m);            
        }
        
        #endregion

        #region Setter'a request

        /// <summary>
        /// Запрос на публикацию всех узлов
        /// </summary>
        public void PublishAllNodes()
        {
            // Carries no data, so the receiver's dispatcher passes null Ids, meaning all nodes.
            RaiseSendMessage(new Message("Publish"));
        }

        /// <summary>
        /// Запрос на публикацию узлов по id
        /// </summary>
        public void PublishNodes(Guid[] nodeids)
        {
            // A null or empty array sends nothing, rather than a bare Publish that would mean all
            // nodes.
            if(nodeids!=null && nodeids.Any())                
                RaiseSendMessage(new Message("Publish", new DynamicData("Value", nodeids)));
        }

        /// <summary>
        /// Запрос на снятие с публикации узлов по id
        /// </summary>
        public void UnpublishNodes(Guid[] nodeIds)
        {
            // A null or empty array sends nothing, for the same reason as in PublishNodes.
            if(nodeIds!=null && nodeIds.Any())                
                RaiseSendMessage(new Message("Unpublish", new DynamicData("Value", nodeIds)));
        }

        /// <summary>
        /// Запрос на снятие с публикации всех узлов 
        /// </summary>
        public void UnpublishAllNodes()
        {
            // Carries no data, so the receiver sees null Ids, meaning all nodes.
            RaiseSendMessage(new Message("Unpublish"));
        }


        /// <summary>
        /// Отправка изменений (в отличие от SendChangeRequest - данные уже нормализованы и в неком приближении не требуют подтверждения)
        /// </summary>
        public void SendChanges(NodeChange[] changes)
        {
            if(changes==null) return;
            // Отправка подготовленных изменений
            SendDescriptionChanges(changes.Select(c => NodeDescriptionChangeHelper.ToNodeDescriptionChange(c)).Where(c=>c!=null).ToArray());
            RaiseSendMessage(new Message("NodesChanged", new DynamicData {{"Value", changes.Select(c => c.ToDynamic()).ToArray()}}));
        }

        public void SendDescriptionChanges(NodeDescriptionChange[] changes)
        {
            // Given added A and deleted B, this raises Publish [A.NodeDescription.Id], then
            // Unpublish [B.NodeId], then NodeDescriptionsChanged with both items. A side with no
            // ids sends nothing, because of the empty-array checks.
            if (changes == null) return;
            // Публикация всех
            PublishNodes(changes.Where(c => c.NodeChangeType != "NodeDeleted").Select(c => c.NodeDescription.Id).ToArray());
            // Снятие с публикации отсальных
            UnpublishNodes(changes.Where(c => c.NodeChangeType == "NodeDeleted").Select(c => c.NodeId).ToArray());
            // Отправка описания изменений
            RaiseSendMessage(new Message("NodeDescriptionsChanged", new DynamicData("Value", changes.Where(c => c != null).Select(c=>c.ToDynamic()).ToArray())));
        }


        /// <summary>
        /// Обработка новой клиентской подписки.
        /// </summary>
        /// <param name="serverId">клиент, сделавший подписку</param>
        /// <param name="branches"></param>
        /// <param name="subscribeType"></param>
        protected virtual IEnumerable<NodeChange> OnClientSubscribed(string serverId, IEnumerable<Guid> branches = null, ESubscribeType subscribeType = ESubscribeType.All)
        {
            // The default returns no changes, so the dispatcher answers with an empty
            // SubscribeResponse.
            return new List<NodeChange>();
        }

        /// <summary>
        /// Подписка на изменение описаний
        /// </summary>
        protected virtual NodeDescriptionChange[] OnClientSubscribedDescription(string serverId)
        {
            // The default returns nothing, so the dispatcher sends no
            // SubscribeDescriptionResponse.
            return new NodeDescriptionChange[0];
        }

        /// <summary>
        /// Запрос на изменение узлов. В дочерних классах в этом методе необходимо сделать запрос на изменение в data-source
        /// </summary>
        protected virtual void OnNodesChangeRequested(NodeChange[] changes, string sender)
        {
            
        }


        /// <summary>
        /// Публикация завершена
        /// </summary>
        /// <param name="nodeIds">Опубликованные Id веток</param>
        /// <param name="sender"></param>
        private void OnPublishNodes(Guid[] nodeIds, string sender)
        {
            // Copies the delegate to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation. Ids may be null here, meaning
            // all nodes.
            var handler = NodesPublished;
            if(handler!=null)
                handler(this, new PublishEventArgs {Ids = nodeIds, Sender = sender});
        }

        /// <summary>
        /// Публикация завершена
        /// </summary>
        public event EventHandler<PublishEventArgs> NodesPublished;

        /// <summary>
        /// Снятие с публикации завершено
        /// </summary>
        /// <param name="nodeIds">Id снятых с публикации веток</param>
        /// <param name="sender"></param>
        private void OnUnpublishNodes(Guid[] nodeIds, string sender)
        {
            var handler = NodesUnpublished;
            // Uses the same local-copy pattern as OnPublishNodes. Null Ids are passed through as
            // the all-nodes form.
            if(handler!=null)
                handler(this, new PublishEventArgs { Ids = nodeIds, Sender = sender});
        }

        /// <summary>
        /// Снятие с публикации завершено
        /// </summary>
        public event EventHandler<PublishEventArgs> NodesUnpublished;
        

        /// <summary>
        /// Получение ответа на запрос опубликованных узлов
        /// </summary>
        /// <param name="publishedIds">Список опубликованных Id</param>
        /// <param name="sender"></param>
        private void OnGetPublishedNodesResponse(Guid[] publishedIds, string sender)
        {
            // Null lists are dropped here, while the publish and unpublish events pass them
            // through.
            if (publishedIds == null) return;
            var handler = this.GetPublishedNodesResponse;
            if(handler!=null)
                handler(this, new PublishEventArgs {Ids = publishedIds, Sender = sender});
        }

        /// <summary>
        /// Обработка получения ответа на запрос опубликованных узлов
        /// </summary>
        public event EventHandler<PublishEventArgs> GetPublishedNodesResponse;

        /// <summary>
        /// Запрос опубликованных узлов
        /// </summary>
        public void GetPublishedNodesRequest()
        {
            // The answer comes back as GetPublishedResponse, which the dispatcher routes to the
            // GetPublishedNodesResponse event.
            RaiseSendMessage(new Message("GetPublishedRequest"));
        }

        #endregion


        #region Statics

        /// <summary>
        /// Формирование сообщения "Subscribe"
        /// </summary>
        /// <param name="subscribeType"></param>
        /// <param name="nodes"></param>
        /// <param name="connectionId">Для координатора (использовать только на координаторе)</param>
        /// <param name="additionalInfo"></param>
        /// <param name="forcibly"></param>
        public static Message GetSubscribeMessage(ESubscribeType subscribeType, Guid[] nodes = null, string connectionId = null, DynamicData additionalInfo = null, bool forcibly = false)
        {
            // SubscribeType is stored as an int, which is the form the dispatcher reads with
            // GetInt. Nodes is added only when it is not null, so an empty array is still sent as
            // a list. ConnectionId is added only when non-empty, and Forcibly only when true, so
            // its absence means false.
            var d = additionalInfo ?? new DynamicData();
            d.AddOrUpdate("SubscribeType", (int) subscribeType);
            if(nodes!=null)
                d.AddOrUpdate("Nodes", nodes);
            if (!string.IsNullOrEmpty(connectionId))
                d.AddOrUpdate("ConnectionId", connectionId);
            if (forcibly)
                d.AddOrUpdate("Forcibly", true);
            return new Message("Subscribe", d);
        }

        #endregion

    }
}
