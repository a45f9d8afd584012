using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using MinoVel.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Data.Dapper;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Core.Protocol;
using MinoVel.Infrastructure.Communication;
using MinoVel.OPC;
using MinoVel.OPC.Infrastructure;
using MinoVel.OPC.Stub;
using MinoVel.OPCDA_;
using MinoVel.OPCDA_s;
using MinoVel.OPCUA;
using MinoVel.Service.SupplierComponent;
using MinoVel.Templates;
using Opc.Ua;
using Opc.Ua.Server;
using Unity;
using Xunit;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    /// <summary>
    /// The OPC UA server (026) and the OPC stub (025) started as the node starts them, beside the
    /// object tree, the archiver (the data bus's server of property values) and the web cache they
    /// read the tree from, with a pump node in the object folder of the initial tree. An OPC UA
    /// session of the stand-in reaches the server on its configured endpoint; transport clients
    /// reach the stub on its default port.
    /// </summary>
    public sealed class OpcNode : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly UnityContainer _container = new UnityContainer();
        private readonly List<ISupplierComponent> _started = new List<ISupplierComponent>();
        private readonly ITreeClient _tree;
        private readonly Node _pump;

        public OpcNode()
        {
            var options = TestNode.Options();
            new BusRegister().Register(options, _container);
            new TreeRegister().Register(options, _container);
            new NativeTemplates().Register(options, _container);
            Bus = _container.Resolve<IBusManager>();
            Start(options, new ObjectTree.ObjectTree());
            _tree = Bus.CreateTreeClient("test");
            options.Add("ManagerId", Await(_tree.RequestNodes(ENodeContent.Map, false, "$Manager")).GetNodes().Single().Id);

            var folder = Await(_tree.RequestNodes(ENodeContent.Map, false, "$ObjectFolder")).GetNodes().Single();
            _pump = new Node { Id = Guid.NewGuid(), DisplayName = "Насос " + Guid.NewGuid(), ParentId = folder.Id };
            Pressure = Property("Давление", 1.5);
            Setpoint = Property("Уставка", 3);
            // The OPC UA server's groups may read the setpoint but not edit it.
            Setpoint.AccessControlList = new List<AccessControlRecord>
            {
                new AccessControlRecord { Id = Guid.NewGuid(), SourceId = Setpoint.Id, GroupId = SecurityConstants.CommonGroup, Denied = EPermissionType.Edit }
            };
            _pump.Properties = new List<NodeProperty> { Pressure, Setpoint };
            _tree.SendChangeRequest(new NodeDomainOperation(DomainOperation.ParseAdd(_pump), _pump.Id), Guid.Empty);
            Assert.True(Eventually(() => Await(_tree.RequestEntities(new NodesById(ENodeContent.Map, _pump.Id))).GetNodes().Any()));

            Start(options, new Minovel.Archiver.Archiver(), new WebCache(), new OpcUaSupplierComponent(), new OpcStub());
            Session = null;
            Assert.True(Eventually(() => (Session = TryOpen()) != null), "the OPC UA endpoint did not open");
        }

        public IBusManager Bus { get; }

        public NodeProperty Pressure { get; }

        public NodeProperty Setpoint { get; }

        public Session Session { get; private set; }

        public string PumpName => _pump.DisplayName;

        private static Session TryOpen()
        {
            try
            {
                return Session.Open("opc.tcp://localhost:4840/Minovel");
            }
            catch (ServiceResultException)
            {
                return null;
            }
        }

        private NodeProperty Property(string name, double value)
        {
            var id = Guid.NewGuid();
            return new NodeProperty
            {
                Id = id, NodeId = _pump.Id, DisplayName = name, DataType = EDataType.Double,
                Value = PropertyValue.Create(id, ValueContainer.Create(value), DateTime.UtcNow, Quality.GOOD)
            };
        }

        /// <summary>As SupplierCoreBase starts components: all initialized, then post-initialized.</summary>
        private void Start(DynamicData options, params ISupplierComponent[] components)
        {
            foreach (var component in components)
            {
                component.Initialize(options, _container);
                _started.Insert(0, component);
            }
            foreach (var component in components)
                component.OnInitializeFinished(_container);
        }

        public void Dispose()
        {
            _tree.SendChangeRequest(new NodeDomainOperation(DomainOperation.CreateForDelete(_pump), _pump.Id), Guid.Empty);
            Eventually(() => !Await(_tree.RequestEntities(new NodesById(ENodeContent.Map, _pump.Id))).GetNodes().Any());
            _tree.Dispose();
            _started.ForEach(c => c.Dispose());
            _container.Dispose();
        }
    }

    [Collection(nameof(ArchiveTests))]
    public sealed class OpcTests : IClassFixture<OpcNode>
    {
        private readonly OpcNode _node;

        public OpcTests(OpcNode node)
        {
            _node = node;
        }

        private NodeId Variable(NodeProperty property) =>
            _node.Session.Browse(Pump().NodeId).Single(r => r.DisplayName.Text == property.DisplayName).NodeId;

        private ReferenceDescription Pump() =>
            _node.Session.Browse(ObjectIds.ObjectsFolder).Single(r => r.DisplayName.Text == _node.PumpName);

        private BlockingCollection<PropertyValue> DataBus()
        {
            var received = new BlockingCollection<PropertyValue>();
            var client = _node.Bus.CreateDataClient("test");
            client.ValuesChanged += (s, e) => { foreach (var v in e.PropertyValues) received.Add(v); };
            client.SubscribeAll();
            return received;
        }

        private void Send(NodeProperty property, double value, Quality quality) =>
            _node.Bus.CreateDataClient("test").SendPropertyChangedRequest(
                PropertyValue.Create(property.Id, ValueContainer.Create(value), DateTime.UtcNow, quality));

        [Fact]
        public void AddressSpaceShowsTheTreesObjectsAndProperties()
        {
            var pump = Pump();
            Assert.Equal(NodeClass.Object, pump.NodeClass);
            var variables = _node.Session.Browse(pump.NodeId);
            Assert.Equal(new[] { "Давление", "Уставка" }, variables.Select(v => v.DisplayName.Text).OrderBy(n => n));
            Assert.All(variables, v => Assert.Equal(NodeClass.Variable, v.NodeClass));
            // The setpoint's value is never changed by the other tests.
            var setpoint = _node.Session.Read(Variable(_node.Setpoint));
            Assert.Equal(3.0, setpoint.Value);
            Assert.Equal(StatusCodes.Good, setpoint.StatusCode.Code);
        }

        [Theory]
        [InlineData(Quality.GOOD, StatusCodes.Good)]
        [InlineData(Quality.BAD, StatusCodes.Bad)]
        [InlineData(Quality.UNCERTAIN, StatusCodes.Uncertain)]
        [InlineData(Quality.WaitingForInitialData, StatusCodes.UncertainInitialValue)]
        public void ValueChangedOnTheBusShowsInTheVariableWithItsQuality(Quality quality, uint statusCode)
        {
            var value = new Random().NextDouble();
            Send(_node.Pressure, value, quality);
            var variable = Variable(_node.Pressure);
            Assert.True(Eventually(() => Equals(_node.Session.Read(variable).Value, value)));
            Assert.Equal(statusCode, _node.Session.Read(variable).StatusCode.Code);
        }

        [Fact]
        public void WriteFromASessionReachesTheDataBusWhereThePermissionsAllow()
        {
            var received = DataBus();

            // The setpoint is read-only for the server's groups: refused, nothing is sent.
            Assert.Equal(StatusCodes.BadNotWritable, _node.Session.Write(Variable(_node.Setpoint), 7.0).Code);
            // A value of another type than the variable's is refused: nothing is sent.
            Assert.Equal(StatusCodes.BadTypeMismatch, _node.Session.Write(Variable(_node.Pressure), "text").Code);
            Assert.Equal(StatusCodes.Good, _node.Session.Write(Variable(_node.Pressure), 42.0).Code);

            Assert.True(received.TryTake(out var sent, OpcNode.Timeout));
            Assert.Equal(_node.Pressure.Id, sent.PropertyId);
            Assert.Equal(42.0, sent.ValueContainer.GetDouble());
            Assert.Equal(Quality.GOOD, sent.Quality);
        }

        [Fact]
        public void StubServesTheTreeAndTheValuesOfSubscribedPropertiesToATransportClient()
        {
            var received = new BlockingCollection<TransportMessageReceivedEventArgs>();
            using (var client = new MwTransport("opc-test-" + Guid.NewGuid().ToString("N"), "stub", false) { QueueCapacity = 100 })
            {
                client.MessageReceived += (s, e) => received.Add(e);
                client.Start();
                client.ConnectToServer("Stub", "127.0.0.1", 5505);

                client.Send("Stub", new NetworkMessage("GetTree", null));
                var tree = TransportTests.Next(received, "GetTreeResponse").Data.GetCollection<PropDto>("Properties").ToList();
                var pressure = tree.Single(p => p.Id == _node.Pressure.Id);
                Assert.Equal("Давление", pressure.Name);
                Assert.EndsWith(_node.PumpName.Replace(' ', '_').Replace('.', '_'), pressure.Path);
                Assert.Equal(EDataType.Double, pressure.DataType);
                Assert.Contains(tree, p => p.Id == _node.Setpoint.Id);

                client.Send("Stub", new NetworkMessage("Subscribe", new DynamicData("IDList", new[] { _node.Pressure.Id })));
                var subscribed = TransportTests.Next(received, "SubscribeResponse").Data.GetCollection<PropertyValue>("PropertyValues").Single();
                Assert.Equal(_node.Pressure.Id, subscribed.PropertyId);

                Send(_node.Pressure, 8.5, Quality.GOOD);
                PropertyValue changed = null;
                while (changed?.ValueContainer.GetDouble() != 8.5)
                    changed = TransportTests.Next(received, "PropertyValueChanged").Data.GetCollection<PropertyValue>("PropertyValues").Single();
                Assert.Equal(_node.Pressure.Id, changed.PropertyId);
            }
        }

        [Fact]
        public void ProxyBuildsItsCacheFromTheStubAndItsWritesReachTheDataBusWherePermitted()
        {
            var cache = new OPCDA_.Cache();
            var proxy = new OPCProxy(cache);
            try
            {
                var pressure = cache.Items[_node.Pressure.Id].Data;
                Assert.Equal("Давление", pressure.DisplayName);
                Assert.NotNull(cache.GetItemID(string.Empty, cache.Items[_node.Pressure.Id].BrowsePath));

                var received = DataBus();
                proxy.WriteValues(new[]
                {
                    PropertyValue.Create(_node.Setpoint.Id, ValueContainer.Create(5.0), DateTime.UtcNow, Quality.GOOD),
                    PropertyValue.Create(_node.Pressure.Id, ValueContainer.Create(6.0), DateTime.UtcNow, Quality.GOOD)
                });
                Assert.True(received.TryTake(out var sent, OpcNode.Timeout));
                Assert.Equal(_node.Pressure.Id, sent.PropertyId);
                Assert.Equal(6.0, sent.ValueContainer.GetDouble());
            }
            finally
            {
                ((IDisposable)proxy).Dispose();
            }
        }

        [Fact]
        public void ValueWrittenThroughAnOpcDaGroupReachesTheDataBusInThePropertysType()
        {
            var server = new OPCServer();
            var group = server.AddGroup("write", 0, 0, new GroupState { UpdateRate = 1000 });
            try
            {
                var item = new OPCITEMDEF { szItemID = OPCServer.Cache.Items[_node.Pressure.Id].BrowsePath };
                group.AddItems(1, new[] { item }, out var results, out _);
                var handle = Marshal.PtrToStructure<OPCITEMRESULT>(results).hServer;
                var received = DataBus();
                group.Write(1, new[] { handle }, new object[] { 6.5 }, out _);
                Assert.True(received.TryTake(out var sent, OpcNode.Timeout));
                Assert.Equal(6.5, sent.ValueContainer.GetDouble());
                Assert.Equal(Quality.GOOD, sent.Quality);

                // an invalid handle beside it fails only its own slot
                Assert.Equal(ResultIDs.S_FALSE, group.Write(2, new[] { handle, -1 }, new object[] { 7.5, 1.0 }, out _));
                Assert.True(received.TryTake(out sent, OpcNode.Timeout));
                Assert.Equal(7.5, sent.ValueContainer.GetDouble());
            }
            finally
            {
                server.RemoveGroup(group.ServerHandle, true);
            }
        }

        /// <summary>Records the completions an OPC DA group sends to its advised client.</summary>
        private sealed class DataCallback : IOPCDataCallback
        {
            public readonly BlockingCollection<Tuple<object[], int[]>> Reads = new BlockingCollection<Tuple<object[], int[]>>();
            public readonly BlockingCollection<int[]> Writes = new BlockingCollection<int[]>();

            public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems,
                object[] pvValues, short[] pwQualities, System.Runtime.InteropServices.ComTypes.FILETIME[] pftTimeStamps, int[] pErrors) { }

            public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems,
                object[] pvValues, short[] pwQualities, System.Runtime.InteropServices.ComTypes.FILETIME[] pftTimeStamps, int[] pErrors) =>
                Reads.Add(Tuple.Create(pvValues, pErrors));

            public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, int[] pClienthandles, int[] pErrors) =>
                Writes.Add(pErrors);
        }

        [Fact]
        public void AsyncReadAndWriteWithAnInvalidHandleCompleteWithTheGoodItemsAndThatHandlesError()
        {
            var server = new OPCServer();
            var group = server.AddGroup("async", 0, 0, new GroupState { UpdateRate = 1000 });
            var callback = new DataCallback();
            group.Advise(typeof(IOPCDataCallback).GUID, callback);
            try
            {
                var item = new OPCITEMDEF { szItemID = OPCServer.Cache.Items[_node.Pressure.Id].BrowsePath };
                group.AddItems(1, new[] { item }, out var results, out _);
                var handles = new[] { Marshal.PtrToStructure<OPCITEMRESULT>(results).hServer, -1 };
                var errors = new[] { (int)ResultIDs.S_OK, (int)ResultIDs.E_INVALIDHANDLE };

                group.Read(2, handles, 7, out _, out _);
                Assert.True(callback.Reads.TryTake(out var read, OpcNode.Timeout));
                Assert.IsType<double>(read.Item1[0]);
                Assert.Equal(errors, read.Item2);

                var received = DataBus();
                group.Write(2, handles, new object[] { 4.5, 1.0 }, 8, out _, out _);
                Assert.True(callback.Writes.TryTake(out var written, OpcNode.Timeout));
                Assert.Equal(errors, written);
                Assert.True(received.TryTake(out var sent, OpcNode.Timeout));
                Assert.Equal(4.5, sent.ValueContainer.GetDouble());
            }
            finally
            {
                server.RemoveGroup(group.ServerHandle, true);
            }
        }

        [Fact]
        public void ItemsOfAClonedGroupKeepUpdatingWhenItsSourceIsRemovedAndAnotherServerDisposed()
        {
            var server = new OPCServer();
            var group = server.AddGroup("kept", 0, 0, new GroupState { UpdateRate = 1000 });
            try
            {
                var item = new OPCITEMDEF { szItemID = OPCServer.Cache.Items[_node.Pressure.Id].BrowsePath };
                group.AddItems(1, new[] { item }, out var results, out _);
                var iid = typeof(IOPCItemMgt).GUID;
                group.CloneGroup("clone", ref iid, out var clone);
                server.RemoveGroup(group.ServerHandle, true);
                group = (Group)clone;
                new OPCServer().Dispose();

                // a value written through the clone after that still comes back to this server
                group.Write(1, new[] { Marshal.PtrToStructure<OPCITEMRESULT>(results).hServer }, new object[] { 0.75 }, out _);
                Assert.True(Eventually(() => Equals(OPCServer.Cache.Items[_node.Pressure.Id].Data.Value?.ValueContainer.GetObject(), 0.75)));
            }
            finally
            {
                server.RemoveGroup(group.ServerHandle, true);
            }
        }

        [Fact]
        public void AddGroupRaisesTheRequestedUpdateRateToTheMinimumOnly()
        {
            var server = new OPCServer();
            var iid = typeof(IOPCItemMgt).GUID;
            server.AddGroup("slow", true, 1000, 0, null, null, 0, out var slow, out var revised, ref iid, out _);
            server.RemoveGroup(slow, true);
            Assert.Equal(1000, revised);
            server.AddGroup("fast", true, 0, 0, null, null, 0, out var fast, out revised, ref iid, out _);
            server.RemoveGroup(fast, true);
            Assert.Equal(Group.MinUpdateRate, revised);
        }

        [Fact]
        public void FlatBrowseGivesItemIdsThatGetItemIdAccepts()
        {
            var server = new OPCServer();
            server.BrowseOPCItemIDs(OPCBROWSETYPE_.OPC_FLAT, "", 0, 0, out var names);
            var ids = new string[1000];
            names.Next(ids.Length, ids, out var count);
            Assert.Contains(OPCServer.Cache.Items[_node.Pressure.Id].BrowsePath, ids);
            Assert.All(ids.Take(count), id => { server.GetItemID(id, out var itemId); Assert.Equal(id, itemId); });

            // asking for writable items lists the writable property
            server.BrowseOPCItemIDs(OPCBROWSETYPE_.OPC_FLAT, "", 0, OPCACCESSRIGHTS.OPC_WRITEABLE, out names);
            names.Next(ids.Length, ids, out count);
            Assert.Contains(OPCServer.Cache.Items[_node.Pressure.Id].BrowsePath, ids.Take(count));
        }
    }
}
