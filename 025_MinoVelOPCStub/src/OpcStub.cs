/*
 * Serves a property tree and value updates to OPC clients over an MwTransport that listens on a
 * configured port. Initialize wires the transport events and reads the port and rate, and
 * OnInitializeFinished then resolves the cache and bus and starts the transport and timer, so the
 * two must run in that order. Clients ask for the tree, subscribe or unsubscribe property ids, or
 * send writes. Subscriptions are kept per client id in one multi-dictionary shared by the message
 * handler and the timer thread. Each tick pushes recently updated values to their subscribers, and
 * permitted writes are passed on to the data bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Core.Protocol;
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.OPC.Infrastructure;
using Unity;

namespace MinoVel.OPC.Stub
{
    public class OpcStub : ISupplierComponent, IDisposable
    {
        /// <summary>
        /// Matches whitespace, dot, comma, backslash and slash; every match is replaced by NameSp,
        /// so a name can't add its own "." to the dotted paths GetFullPath builds, e.g. "Pump 1.A"
        /// becomes "Pump_1_A".
        /// </summary>
        private const string PathRegex = "[\\s\\.,\\\\\\/]";

        private const string NameSp = "_";

        private readonly MwTransport _transport = new MwTransport("OPC server", "stub for proxy")
        {
            QueueCapacity = 100
        };

        private readonly ILog _logger = LogManager.GetLogger("OPCServer");

        /// <summary>
        /// Keyed by the transport's client server id, with many property ids per client; Subscribe,
        /// Unsubscribe and OnSendData take its SyncRoot.
        /// </summary>
        private readonly MultiDictionary<string, Guid> _subsribeContext =
            new MultiDictionary<string, Guid>(false);

        /// <summary>
        /// One fixed token set is used for every permission check and for listing objects, so
        /// rights don't depend on which client asks.
        /// </summary>
        private readonly IEnumerable<Guid> _securityTokens = new List<Guid>
        {
            SecurityConstants.CommonGroup,
            SecurityConstants.NetworkGroup,
            SecurityConstants.OpcUser
        };

        private IDataClient _dataClient;

        private ICache _supplierCache;

        private Timer _sendTimer;

        private int _currentPort;

        /// <summary>
        /// Milliseconds; serves both as the timer interval and as the freshness window in
        /// OnSendData.
        /// </summary>
        private int _updateRate;

        private const int DefaultPort = 5505;

        private const int DefaultUpdateRate = 200;

        /// <summary>
        /// Only wires handlers and reads settings; nothing listens or ticks until
        /// OnInitializeFinished, and missing settings fall back to port 5505 and 200 ms.
        /// </summary>
        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            _transport.MessageReceived += OnTransportMessageReceived;
            _transport.EndPointDisconnected += OnTransportEndPointDisconnected;

            _currentPort = settings.GetInt("OpcPort") ?? DefaultPort;
            _updateRate = settings.GetInt("OpcStubUpdateRate") ?? DefaultUpdateRate;
        }

        public string Name => "OPC Server";

        public int? InitializePriority => null;

        /// <summary>
        /// The cache and data client are set before the transport starts and the timer runs, since
        /// both the message handler and OnSendData use them.
        /// </summary>
        public void OnInitializeFinished(IUnityContainer container)
        {
            _supplierCache = container.Resolve<ICache>();
            var bus = container.Resolve<IBusManager>();
            _dataClient = bus.CreateDataClient("WebCache", ConnectorHandleMessageStrategy.BusThread);

            _transport.Start(_currentPort);

            _sendTimer = new Timer(_updateRate);
            _sendTimer.Elapsed += OnSendData;
            // AutoReset keeps the tick repeating; System.Timers.Timer raises Elapsed on
            // thread-pool threads, so a slow send can overlap the next tick.
            _sendTimer.AutoReset = true;
            _sendTimer.Enabled = true;

            _logger.Info("OPCStub created");
        }

        private void OnSendData(object source, ElapsedEventArgs args)
        {
            // Runs on a timer thread while subscribe and unsubscribe take SyncRoot; this method
            // copies the context under that lock.
            List<string> keys;
            lock (_subsribeContext.SyncRoot)
                keys = _subsribeContext.GetFirstKeys().ToList();
            if (!keys.Any())
                return;
            foreach (var opcClientId in keys)
            {
                // Ids are read under a second lock; a client removed between the two snapshots
                // yields an empty list and is skipped.
                List<Guid> ids;
                lock (_subsribeContext.SyncRoot)
                    ids = _subsribeContext.GetValuesByFirstKey(opcClientId).ToList();
                if (!ids.Any())
                    continue;
                // Sends only values whose UpdateTime lies within _updateRate ms before the tick in
                // UTC: with 200 ms, a value updated 150 ms before the tick is sent, while one
                // updated 250 ms before is not.
                var values =
                    _supplierCache.GetValues(ids)
                        .Where(
                            p =>
                            (args.SignalTime.ToUniversalTime() - p.UpdateTime).TotalMilliseconds <=
                            _updateRate);
                if (!values.Any())
                    continue;
                _logger.Debug("Sending " + values.Count() + " values to " + opcClientId);
                _transport.Send(opcClientId, new NetworkMessage("PropertyValueChanged", GetValues(values)));
            }
        }

        /// <summary>
        /// Drops all of that client's subscriptions at once, so later ticks stop sending to it.
        /// </summary>
        private void OnTransportEndPointDisconnected(object sender, EndPointConnectedEventArgs e)
        {
            _logger.Info("Endpoint disconnected: " + e.ServerId);
            _subsribeContext.RemoveFirst(e.ServerId);
        }

        /// <summary>
        /// Uses the same "PropertyValues" key as SubscribeResponse, so clients read pushed and
        /// initial values the same way.
        /// </summary>
        private DynamicData GetValues(IEnumerable<PropertyValue> e)
        {
            return new DynamicData {{"PropertyValues", e}};
        }

        /// <summary>
        /// Dispatches on message type; unknown types are ignored, and any exception is logged
        /// rather than rethrown into the transport's event.
        /// </summary>
        private void OnTransportMessageReceived(object sender, TransportMessageReceivedEventArgs e)
        {
            try
            {
                _logger.Info("Message received: " + e.Message.Type + " from " + e.ServerId);
                var srv = e.ServerId;
                switch (e.Message.Type)
                {
                    // Replies with a flat list of readable properties, each carrying its dotted
                    // node path.
                    case "GetTree":
                        {
                        var list = GetFullList();
                        _transport.Send(
                            srv,
                            new NetworkMessage("GetTreeResponse", new DynamicData {{"Properties", list}}));
                        _logger.Info("Sent tree struct to " + srv + ", items=" + list.Count);
                        break;
                        }

                    // Only readable ids are stored, and the reply carries their current values,
                    // since the timer later sends only values that changed recently.
                    case "Subscribe":
                        {
                            var netMessage = e.Message;
                            if (netMessage?.Data == null)
                                break;
                            var idList = netMessage.Data.GetCollection<Guid>("IDList").ToList();
                            var dataList = Subscribe(srv, idList).ToList();
                            _logger.Info("Subscribe: " + idList.Count + ", result=" + dataList.Count +
                                         ", answer to " + srv);
                            _transport.Send(
                                srv,
                                new NetworkMessage("SubscribeResponse",
                                    new DynamicData {{"PropertyValues", dataList}}));
                            break;
                        }
                    case "Unsubscribe":
                        {
                            var netMessage = e.Message;
                            if (netMessage?.Data == null)
                                break;
                            var idList = netMessage.Data.GetCollection<Guid>("IDList").ToList();
                            Unsubscribe(srv, idList);
                            _logger.Info("Unsubscribe from " + srv + ", " + idList.Count + " items");
                            break;
                        }
                    // Every requested write is logged, but only items passing IsWritePermitted are
                    // forwarded, rebuilt with Quality.GOOD; rejected items are dropped and no
                    // reply is sent.
                    case "PropertiesValueChangedRequest":
                        {
                            var netMessage = e.Message;
                            if (netMessage?.Data == null)
                                break;
                            var list = netMessage.Data.GetCollection<PropertyValue>("PropertyValues").ToList();
                            _logger.Warn("Write from " + srv + " received, " + list.Count + " items: \r\n\t" +
                                         string.Join("\r\n\t",
                                             list.Select(a => a.PropertyId + " = " + a.ValueContainer.GetString())));
                            _dataClient.SendPropertyChangedRequest(
                                list.Where(IsWritePermitted)
                                    .Select(
                                        pv => PropertyValue.Create(pv.PropertyId, pv.ValueContainer, null, Quality.GOOD))
                                );
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in MessageReceived: " + ex.Message + " at " + ex.StackTrace);
            }
        }

        private void Unsubscribe(string srv, IEnumerable<Guid> enumerable)
        {
            lock (_subsribeContext.SyncRoot)
            {
                foreach (var guid in enumerable)
                    _subsribeContext.Remove(srv, guid);
            }
        }

        /// <summary>
        /// Permission lookups run before the lock, so cache calls don't hold SyncRoot; the returned
        /// values cover every readable id passed in.
        /// </summary>
        private IEnumerable<PropertyValue> Subscribe(string srv, IEnumerable<Guid> propIds)
        {
            var readableIds = propIds.Where(IsReadPermitted).ToList();
            lock (_subsribeContext.SyncRoot)
            {
                foreach (var propId in readableIds)
                {
                    _subsribeContext.Add(srv, propId);
                }
            }

            return _supplierCache.GetValues(readableIds);
        }

        private bool IsReadPermitted(Guid propertyId)
        {
            // A property counts as readable only if the cache finds it for the token set and the
            // returned permission has the Read flag.
            var propHolder = _supplierCache.FindProperty(propertyId, _securityTokens, out var permission);
            return propHolder != null && permission.HasFlag(Entities.Common.EPermissionType.Read);
        }

        /// <summary>
        /// Null values are refused; the Edit flag is required, so Read alone never allows a write.
        /// </summary>
        private bool IsWritePermitted(PropertyValue value)
        {
            if (value == null)
                return false;
            var propHolder = _supplierCache.FindProperty(value.PropertyId, _securityTokens, out var permission);
            if (propHolder == null)
                return false;

            if (permission.HasFlag(Entities.Common.EPermissionType.Edit))
                return true;
            return false;
        }

        private List<PropDto> GetFullList()
        {
            // Nodes are keyed by id so GetFullPath can look up parents.
            var nodes = _supplierCache.GetObjects(_securityTokens).ToDictionary(n => n.Id);
            var list = new List<PropDto>();
            foreach (var node in nodes.Values)
            {
                if (node.Properties == null)
                    continue;
                var path = GetFullPath(node, nodes);
                foreach (var prop in node.Properties)
                {
                    // A property whose value has a Quality ordered below AccessDenined is left
                    // out; a property with no value stays in.
                    if (prop.Value != null && prop.Value.Quality < Quality.AccessDenined)
                        continue;
                    if (prop.AccessControlList != null && prop.AccessControlList.Any())
                    {
                        // With NoInherit, the property is hidden unless the permissions allowed
                        // for the tokens include Read; otherwise it is hidden only when a deny
                        // record for Read matches the tokens.
                        var denied = prop.NoInherit
                            ? !(prop.GetAllowed(_securityTokens) &
                                Entities.Common.EPermissionType.Read)
                                .HasFlag(Entities.Common.EPermissionType.Read)
                            : prop.HasDeniedRecord(Entities.Common.EPermissionType.Read, _securityTokens);
                        if (denied)
                            continue;
                    }

                    // The name is cleaned with the same pattern as path segments.
                    list.Add(new PropDto
                    {
                        Id = prop.Id,
                        Name = Regex.Replace(prop.DisplayName, PathRegex, NameSp),
                        Path = path,
                        ReadOnly = prop.ReadOnly,
                        DataType = prop.DataType,
                        Value = prop.Value
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Walks ParentId links upward, putting each ancestor's cleaned name and "." in front, e.g.
        /// "Tank 2" under "Plant" under "Site" gives "Site.Plant.Tank_2"; the walk stops at a node
        /// with no parent or whose parent isn't in dict.
        /// </summary>
        private string GetFullPath(INodeCache node, Dictionary<Guid, INodeCache> dict)
        {
            var sb = Regex.Replace(node.DisplayName, PathRegex, NameSp);
            var tmp = node;
            while (tmp.ParentId.HasValue && dict.ContainsKey(tmp.ParentId.Value))
            {
                var current = dict[tmp.ParentId.Value];
                sb = Regex.Replace(current.DisplayName, PathRegex, NameSp) + "." + sb;
                tmp = current;
            }

            return sb;
        }

        /// <summary>
        /// The transport is stopped before its handlers are removed, and the timer handler is
        /// detached before the timer is disposed.
        /// </summary>
        public void Dispose()
        {
            _transport.Stop();
            _transport.MessageReceived -= OnTransportMessageReceived;
            _transport.EndPointDisconnected -= OnTransportEndPointDisconnected;
            _transport.Dispose();
            _dataClient.Dispose();
            _sendTimer.Elapsed -= OnSendData;
            _sendTimer.Dispose();
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public IReadOnlyDictionary<Guid, PropertyValue> GetState()
        {
            return null;
        }
    }
}
