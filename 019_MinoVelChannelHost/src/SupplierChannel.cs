/*
 * Bridges one device driver, held in a DriverWrapper, to the message bus for a single channel
 * node. Initialization creates the bus connectors and wires their events to the driver. Driver
 * events then flow outward: variable values go to the channel server, statistics go through the
 * data client, and discovered sources become tree change requests. Changes to the tree re-read the
 * channel's branch. SetStruct then pushes the new structure to the driver and republishes and
 * resubscribes its properties. Values arriving from the data and command clients pass through the
 * preference storage, the driver and the CSV structure loader, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MinoVel.ChannelHost.Utils;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using Unity;
using log4net;
using MinoVel.Core.Common;
using MinoVel.Core.Driver;
using MinoVel.Entities.Main;
using IDataClient = MinoVel.Core.Bus.Data.IDataClient;
using IDataServer = MinoVel.Core.Bus.Data.IDataServer;

namespace MinoVel.ChannelHost
{
    /// <summary>
    /// One instance serves one channel. An Initialize overload must run before any other member,
    /// since every connector and the driver are created there and Dispose dereferences them.
    /// </summary>
    public sealed class SupplierChannel : IDisposable
    {
        #region Fields

        private ILog _logger;
        /// <summary>
        /// Replaced in NodesChanged when the channel node is renamed or moved, so UpdateStruct
        /// always requests the current branch.
        /// </summary>
        private string _hierarchyPath;
        private DriverWrapper _driver;

        private ITreeClient _treeClient;
        private IDataClient _dataClient;
        private IDataServer _channelServer;
        private IDataServer _stateServer;
        private IDataClient _commandClient;
        private readonly DateTime _startTime = DateTime.UtcNow;
        private DateTime? _lastStatTime = DateTime.MinValue;
        private PropertyStorage _preferenceManager;
        /// <summary>
        /// Set by SetStruct to the Id of the first property tagged "StructFile". TryLoadStructFile
        /// treats values for this property as CSV structure uploads.
        /// </summary>
        private Guid _csvId;
        private long _lastEventCount = 0;

        #endregion

        #region Properties

        public Guid ChannelId { get; private set; }
        public string DisplayName { get; private set; }

        #endregion

        #region Initialization

        /// <summary>
        /// The caller already holds the full hierarchy, so it is applied at once with no tree
        /// request.
        /// </summary>
        public void Initialize(IUnityContainer unityContainer, NodeHierarchy channelInfo)
        {
            InitializeChannel(unityContainer, channelInfo.Data);
            _treeClient.SubscribeBranch(ENodeContent.Map, channelInfo.Data.HierarchyPath);
            SetStruct(channelInfo);
        }

        /// <summary>
        /// Only the node is known, so the structure is fetched through UpdateStruct. That call is
        /// async void, so this method returns before the structure is applied.
        /// </summary>
        public void Initialize(IUnityContainer unityContainer, Node channelInfo)
        {
            InitializeChannel(unityContainer, channelInfo);
            // The Map subscription on the channel's branch is what makes NodesChanged fire for
            // later edits under this channel.
            _treeClient.SubscribeBranch(ENodeContent.Map, channelInfo.HierarchyPath);
            UpdateStruct();
        }

        /// <summary>
        /// Every connector uses the BusThread strategy, so all handlers below run on the bus
        /// thread.
        /// </summary>
        private void InitializeChannel(IUnityContainer unityContainer, Node channelInfo)
        {
            DisplayName = channelInfo.DisplayName;
            var loggerName = string.Format("Channel({0})", DisplayName);
            _logger = LogManager.GetLogger(loggerName);

            ChannelId = channelInfo.Id;
            _hierarchyPath = channelInfo.HierarchyPath;

            _driver = new DriverWrapper(_logger);
            _driver.SourcesChanged += OnSourcesChanged;
            _driver.StatisticsChanged += OnStatisticsChanged;
            _driver.VariablesChanged += OnVariablesChanged;
            _driver.ChannelChanged += OnChannelChanged;

            var busManager = unityContainer.Resolve<IBusManager>();
            _channelServer = busManager.CreateChannelServer(DisplayName, ConnectorHandleMessageStrategy.BusThread);
            _channelServer.ChangeValuesRequesting += OnChangeValuesRequesting;
            _channelServer.DataRequested += DataRequested;
            _channelServer.PropertiesSubscribed += PropertiesSubscribed;
            _channelServer.PropertiesUnsubscribed += PropertiesUnsubscribed;

            _dataClient = busManager.CreateDataClient(DisplayName, ConnectorHandleMessageStrategy.BusThread);
            _dataClient.ValuesChanged += InnerValuesReceived;

            _treeClient = busManager.CreateTreeClient(DisplayName, ConnectorHandleMessageStrategy.BusThread);
            _treeClient.NodesChanged += NodesChanged;

            _stateServer = busManager.CreateStateServer(DisplayName, ConnectorHandleMessageStrategy.BusThread);

            // The command client shares the InnerValuesReceived handler with the data client. That
            // handler uses the sender to tell the two apart.
            _commandClient = busManager.CreateCommandClient(DisplayName, ConnectorHandleMessageStrategy.BusThread);
            _commandClient.ValuesChanged += InnerValuesReceived;

            // Of the names registered here, PreferenceChanged reacts only to "IsStarted" and
            // "ChannelLogics". RegisterObject is called again in NodesChanged and SetStruct with
            // newer node data.
            _preferenceManager = new PropertyStorage(null);
            _preferenceManager.ValuesChanged += PreferenceChanged;
            _preferenceManager.RegisterProperty("IsStarted", "Enable");
            _preferenceManager.RegisterProperty("SourceCount");
            _preferenceManager.RegisterProperty("NetworkVarCount");
            _preferenceManager.RegisterProperty("UsedNetworkVarCount");
            _preferenceManager.RegisterProperty("EventCount");
            _preferenceManager.RegisterProperty("RateEvent");
            _preferenceManager.RegisterProperty("AverageRateEvent");
            _preferenceManager.RegisterProperty("DriverName");
            _preferenceManager.RegisterProperty("DriverVersion");
            _preferenceManager.RegisterProperty("ChannelLogics");
            _preferenceManager.RegisterProperty("FilePath");
            _preferenceManager.RegisterProperty("DriverState");
            _preferenceManager.RegisterObject(channelInfo);
        }

        #endregion

        #region Events to Logic

        /// <summary>
        /// Records the driver's reported state together with the UTC time it arrived.
        /// </summary>
        private void OnChannelChanged(object sender, ChannelStateEventArgs e)
        {
            LastUpdateTime = DateTime.UtcNow;
            ChannelState = e.ChannelState;
        }

        private void OnSourcesChanged(object sender, NodeDomainOperation[] changes)
        {
            if (changes == null || !changes.Any()) return;
            RequestCreateSources(changes);
        }

        #endregion

        #region Request methods

        /// <summary>
        /// Parentless nodes are first attached to the channel, so new sources appear under it in
        /// the tree.
        /// </summary>
        private void RequestCreateSources(NodeDomainOperation[] sources)
        {
            UpdateChanges(sources, ChannelId);
            _treeClient.SendChangeRequest(sources, Guid.Empty);
        }

        /// <summary>
        /// Only Node entities are examined, because OfType skips other entity types. A node already
        /// holding a ParentId is left alone, as is the parent node itself. Example: a node with
        /// ParentId null and an Id different from fldId gets ParentId = fldId.
        /// </summary>
        private static void UpdateChanges(IEnumerable<NodeDomainOperation> sources, Guid? fldId)
        {
            if (sources == null) return;

            foreach (var operations in sources)
            foreach (var node in operations.Operations.Select(o => o.DomainEntity).OfType<Node>())
            {
                if (node != null && !node.ParentId.HasValue && node.Id != fldId) node.ParentId = fldId;
            }
        }

        #endregion

        #region Values exchange

        /// <summary>
        /// A batch of 5 values adds 5 to SessionCountEvents. AllEvents grows only while it already
        /// holds a value.
        /// </summary>
        private void OnVariablesChanged(object sender, ValuesChangedArgs e)
        {
            if (e?.PropertyValues == null || !e.PropertyValues.Any()) return;
            var cnt = e.PropertyValues.Length;
            if (AllEvents != null) AllEvents += cnt;
            SessionCountEvents += cnt;
            _channelServer.SendProperties(e.PropertyValues, null);
        }

        /// <summary>
        /// Statistics are routed out as property change requests through the data client, not
        /// published by the channel server.
        /// </summary>
        private void OnStatisticsChanged(object sender, ValuesChangedArgs e)
        {
            if (e?.PropertyValues == null || !e.PropertyValues.Any()) return;
            _dataClient.SendPropertyChangedRequest(e.PropertyValues);
        }

        #endregion

        #region Hier work

        /// <summary>
        /// A change to any node in the subscribed branch triggers a refresh. When the channel node
        /// itself is deleted, the method returns without refreshing. Otherwise the new node data
        /// and path are stored before UpdateStruct runs, so the request uses the new path.
        /// </summary>
        private void NodesChanged(object sender, NodesChangedArgs e)
        {
            var channelChange = e.Data.FirstOrDefault(d => d.Node.Id == ChannelId);
            if (channelChange != null)
            {
                if (channelChange.NodeChangeType == EChangeType.Delete)
                {
                    return;
                }
                else
                {
                    _preferenceManager.RegisterObject(channelChange.Node);
                    _hierarchyPath = channelChange.Node.HierarchyPath;
                }
            }
            UpdateStruct();
        }

        /// <summary>
        /// Callers cannot await this method or catch its exceptions.
        /// </summary>
        private async void UpdateStruct()
        {
            // Requests full nodes for the channel's branch and builds the hierarchy rooted at
            // ChannelId.
            var hier = NodeHierarchy.CreateHierarchy((await _treeClient.RequestEntities(new TreeRequestItemBase[] { new NodeBranch(_hierarchyPath, ENodeContent.FullNode, null) })).GetNodes(), ChannelId);
            SetStruct(hier);
        }

        /// <summary>
        /// The driver receives the structure before its properties are published and subscribed.
        /// </summary>
        private void SetStruct(NodeHierarchy hier)
        {
            _driver.SetStruct(hier);
            _preferenceManager.RegisterObject(hier.Data);
            PublishProps(hier);
            SubscribeProp(hier);
            _csvId = hier.GetCollectionData().SelectMany(n => n.Properties).FirstOrDefault(p => p.HasTag("StructFile"))?.Id ?? Guid.Empty;
        }

        private void PublishProps(NodeHierarchy hier)
        {
            // Every property in the structure is published, including those excluded from
            // subscription below.
            _channelServer.PublishProperties(hier.GetCollectionData().SelectMany(n => n.Properties).Select(p => p.Id).ToArray());
        }

        private void SubscribeProp(NodeHierarchy hier)
        {
            // Properties tagged "DisableSubscribe" are skipped. The rest are subscribed on both
            // the data and the command client.
            var props = hier.GetCollectionData().SelectMany(n => n.Properties).Where(p => p.HasNoTag("DisableSubscribe")).Select(p => p.Id).ToArray();
            _dataClient.SubscribeProperties(props);
            _commandClient.SubscribeProperties(props);
        }

        /// <summary>
        /// Subscriptions made by bus consumers on the channel server are mirrored into the driver.
        /// </summary>
        private void PropertiesSubscribed(object sender, IEnumerable<Guid> props)
        {
            _driver.AddSubscription(props);
        }

        private void PropertiesUnsubscribed(object sender, IEnumerable<Guid> props)
        {
            _driver.RemoveSubscription(props);
        }

        #endregion

        #region Preferences

        /// <summary>
        /// Both handled names change the driver's loaded logic. Each one publishes the driver's
        /// resulting name and version, and any other name is ignored.
        /// </summary>
        private void PreferenceChanged(object sender, StorageValueChangedEventArgs e)
        {
            if (e.Name == "IsStarted")
            {
                // A missing or unreadable boolean counts as false, which stops the driver.
                var driverVersionInfo = _driver.SetIsStarted(e.NewValue.ValueContainer.GetBoolSafe() ?? false);
                SendStartDllResult(driverVersionInfo);
                return;
            }

            if (e.Name == "ChannelLogics")
            {
                var driverVersionInfo = _driver.SetChannelLogic(e.NewValue.ValueContainer.GetFile());
                SendStartDllResult(driverVersionInfo);
                return;
            }
        }

        /// <summary>
        /// The callback sends each stored value on the state server.
        /// </summary>
        private void SendStartDllResult(DriverStartResult driverStartResult)
        {
            _preferenceManager.SendValue("DriverVersion", driverStartResult.DriverVersion, value => _stateServer.SendProperties(new[] { value }, null));
            _preferenceManager.SendValue("DriverName", driverStartResult.DriverName, value => _stateServer.SendProperties(new[] { value }, null));
        }

        #endregion

        #region Values requests

        /// <summary>
        /// The second argument is false for values from the command client and true for values from
        /// the data client.
        /// </summary>
        private void InnerValuesReceived(object sender, ValuesChangedArgs e)
        {
            _preferenceManager.CheckFor(e.PropertyValues);
            _driver.SetValue(e.PropertyValues, sender != _commandClient);
            TryLoadStructFile(e.PropertyValues);
        }

        /// <summary>
        /// Canceled requests are left unanswered. Only items of archive type Current are answered
        /// from the driver, and other items get no value.
        /// </summary>
        private void DataRequested(object sender, ArchiveRequestedArgs e)
        {
            if (e.Canceled) return;
            e.SetResponse(_driver.GetValues(e.RequestItems.Where(p => p.ArchType == EPropArchType.Current).Select(p => p.PropertyId)));
        }

        /// <summary>
        /// Write requests from bus consumers reach the driver with the flag set to true.
        /// </summary>
        private void OnChangeValuesRequesting(object sender, IEnumerable<PropertyValue> e)
        {
            _driver.SetValue(e.ToArray(), true);
        }

        #endregion

        /// <summary>
        /// Each value for the struct-file property with GOOD quality and a non-empty file triggers
        /// a full CSV load. Two such values in one batch load twice.
        /// </summary>
        private void TryLoadStructFile(IEnumerable<PropertyValue> values)
        {
            foreach (var loadFileValue in values.Where(p => p != null && p.PropertyId == _csvId && p.Quality.CompareTo(Quality.GOOD) == 0))
            {
                FileDescription fileDescription = loadFileValue.ValueContainer.GetFile();
                if (fileDescription.FileSize > 0)
                {
                    LoadExcel(fileDescription.Content);
                }
            }
        }

        private void LoadExcel(byte[] bytes)
        {
            // The bytes are decoded as Windows code page 1251 before parsing.
            var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new System.IO.StringReader(new String(Encoding.GetEncoding(1251).GetChars(bytes))));
            // Either a semicolon or a comma separates fields.
            parser.Delimiters = new string[] { ";", "," };
            var channelData = ExcelTools.LoadCSV(parser, ChannelId);
            // The node operations built from the CSV are sent to the tree as one change request.
            _treeClient.SendChangeRequest(channelData, Guid.Empty);
        }

        public string LastError { get; private set; }
        public long? AllEvents { get; private set; }
        public long SessionCountEvents { get; private set; }
        public DateTime LastUpdateTime { get; private set; }
        public EChannelState ChannelState { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// The driver is disposed first. Each client then has its handler detached before it is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            _driver.Dispose();

            _treeClient.NodesChanged -= NodesChanged;
            _treeClient.Dispose();

            _dataClient.ValuesChanged -= InnerValuesReceived;
            _dataClient.Dispose();

            _commandClient.ValuesChanged -= InnerValuesReceived;
            _commandClient.Dispose();

            _stateServer.Dispose();

            _channelServer.Dispose();
        }
    }
}
