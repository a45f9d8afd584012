/*
 * Keeps an in-memory cache of property values for the tree nodes under the "$ObjectFolder" branch,
 * and relays them between a channel server and the data and command buses. Initialize creates the
 * bus endpoints and wires their events. OnInitializeFinished then requests the node map, fills the
 * cache and publishes the property ids. Tree changes add or remove cache entries, and incoming bus
 * values replace cached ones only when newer before being forwarded to the channel. Channel change
 * requests for known ids are passed on through the data client. Every cache access takes a lock on
 * the dictionary, since the endpoints use the SeparateThread message strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Beldeno.Tools;
using Unity;
using log4net;

namespace MinoVel.ObjectManager
{
	public class LoopbackManager : ISupplierComponent, IDisposable
	{
		/// <summary>
		/// Maps a property id to its latest known value; the presence of a key is what lets the
		/// handlers accept an id, and they allow its value to be null.
		/// </summary>
		private readonly Dictionary<Guid, PropertyValue> _cache = new Dictionary<Guid, PropertyValue>();
		private readonly ILog _logger = LogManager.GetLogger("LoopbackChannel");

		private ITreeClient _treeClient;
		private IDataClient _dataClient;
		private IDataClient _commandClient;
		private IDataServer _channelBusServer;

		public void Initialize(DynamicData settings, IUnityContainer container)
		{
			IBusManager busMgr = container.Resolve<IBusManager>();

			_channelBusServer = busMgr.CreateChannelServer("LoopbackChannel",
			                                               ConnectorHandleMessageStrategy.SeparateThread);
			_channelBusServer.ChangeValuesRequesting += ChannelBusChangeRequest;
			_channelBusServer.DataRequested += DataRequested;
			
			_treeClient = busMgr.CreateTreeClient("LoopbackChannel", ConnectorHandleMessageStrategy.SeparateThread);
			_treeClient.NodesChanged += NodesChanged;

			_dataClient = busMgr.CreateDataClient("LoopbackChannel", ConnectorHandleMessageStrategy.SeparateThread);
			_dataClient.ValuesChanged += DataBusValuesReceived;
			// SubscribeAll on both clients delivers every bus value here; ids missing from the
			// cache are dropped in DataBusValuesReceived.
			_dataClient.SubscribeAll();
			_commandClient = busMgr.CreateCommandClient("LoopbackChannel", ConnectorHandleMessageStrategy.SeparateThread);
			_commandClient.ValuesChanged += DataBusValuesReceived;
			_commandClient.SubscribeAll();
		}

		public string Name
		{
			get { return "Loopback"; }
		}

		public int? InitializePriority
		{
			get { return 1; }
		}

		/// <summary>
		/// Because of ConfigureAwait(false), the response is handled on whatever thread completes
		/// the request task.
		/// </summary>
		public async void OnInitializeFinished(IUnityContainer container)
		{
			var response = await _treeClient.RequestNodes(ENodeContent.Map, true, "$ObjectFolder")
				.ConfigureAwait(false);
			OnTreeResponse(response);
		}

		private void OnTreeResponse(TreeResponse response)
		{
			Node rootNode = null;
			lock (_cache)
			foreach (var node in response.GetNodes())
			{
				if (node.HasTag("$ObjectFolder"))
					rootNode = node;
				if (node.Properties != null)
					foreach (var nodeProperty in node.Properties)
					{
						// Dictionary.Add throws if the id is already cached.
						_cache.Add(nodeProperty.Id, nodeProperty.Value);
					}
			}
			// If no node carries the "$ObjectFolder" tag, no branch subscription is made.
			if (rootNode != null)
				_treeClient.SubscribeBranch(ENodeContent.Map, rootNode.HierarchyPath);
			// Keys are copied under the lock so that publishing happens outside it.
			Guid[] ids;
			lock (_cache)
				ids = _cache.Keys.ToArray();
			_channelBusServer.PublishProperties(ids);
		}

		private void DataRequested(object sender, ArchiveRequestedArgs e)
		{
			PropertyValue[] vals;
			lock (_cache)
				vals =
					e.RequestItems.Where(r => r.ArchType == EPropArchType.Current)
					 .Select(r => _cache.GetValueOrDefault(r.PropertyId))
					 .Where(p => p != null)
					 .ToArray();
			e.SetResponse(vals);
		}

		private void ChannelBusChangeRequest(object sender, IEnumerable<PropertyValue> vals)
		{
			List<PropertyValue> forCore = new List<PropertyValue>();
			lock (_cache)
			{
				foreach (PropertyValue val in vals)
				{
					PropertyValue prev;
					if (_cache.TryGetValue(val.PropertyId, out prev))
					{
						// Every request for a known id is forwarded, even an older one; only the
						// cache update depends on UpdateTime. For example, with a cached value at
						// time T2 and a request at T1 < T2, the request is sent on and the cache
						// keeps T2.
						forCore.Add(val);
						if (prev == null || val.UpdateTime > prev.UpdateTime)
							_cache[val.PropertyId] = val;
					}
				}
			}
			if (_dataClient != null)
				_dataClient.SendPropertyChangedRequest(forCore);
		}

		private void DataBusValuesReceived(object sender, ValuesChangedArgs e)
		{
			if (_channelBusServer == null) return;
			List<PropertyValue> accepted = new List<PropertyValue>();
			lock (_cache)
			{
				foreach (PropertyValue val in e.PropertyValues)
				{
					PropertyValue prev;
					if (_cache.TryGetValue(val.PropertyId, out prev))
					{
						// Equal timestamps are rejected, so a value that comes back from the bus
						// with the UpdateTime already cached by ChannelBusChangeRequest is not
						// resent to the channel.
						if (prev == null || prev.UpdateTime < val.UpdateTime)
						{
							accepted.Add(val);
							_cache[val.PropertyId] = val;
						}
					}
				}
			}
			// Called even when no value was accepted.
			_channelBusServer.SendProperties(accepted, null);
		}

		private void NodesChanged(object sender, NodesChangedArgs e)
		{
			if (_channelBusServer == null) return;
			List<Guid> addedIds = new List<Guid>();
			_logger.InfoFormat("Пришли изменения дерева, количество {0}", e.Data.Length);
			lock (_cache)
			{
				foreach (var change in e.Data.SelectMany(d => d.Operations))
				{
					var prop = change.DomainEntity as NodeProperty;
					if (prop != null)
					{

						// Change types other than Delete and Add are ignored, so they leave the
						// cached value untouched; removing an absent id does nothing.
						if (change.OperationType == EChangeType.Delete)
						{
							_cache.Remove(prop.Id);
						}
						else if (change.OperationType == EChangeType.Add)
						{
							_cache.Add(prop.Id, prop.Value);
							addedIds.Add(prop.Id);
						}
					}
				}
			}
			_logger.InfoFormat("Публикация свойств, количество {0}", addedIds.Count);
			// Only added ids are published; deleted ids leave the cache without being announced.
			_channelBusServer.PublishProperties(addedIds.ToArray());
		}

		/// <summary>
		/// Each handler is detached before its endpoint is disposed, and every field is
		/// null-checked, so Dispose also runs if Initialize never ran or stopped partway.
		/// </summary>
		public void Dispose()
		{
			_logger.Info("Канал остановлен");
			if (_treeClient != null)
			{
				_treeClient.NodesChanged -= NodesChanged;
				_treeClient.Dispose();
			}
			if (_dataClient != null)
			{
				_dataClient.ValuesChanged -= DataBusValuesReceived;
				_dataClient.Dispose();
			}
			if (_channelBusServer != null)
			{
				_channelBusServer.ChangeValuesRequesting -= ChannelBusChangeRequest;
				_channelBusServer.DataRequested -= DataRequested;
				_channelBusServer.Dispose();
			}
			if (_commandClient != null)
			{
				_commandClient.ValuesChanged -= DataBusValuesReceived;
				_commandClient.Dispose();
			}
		}
	}
}
