using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MinoVel.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Data.Dapper;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.ObjectManager;
using MinoVel.Templates;
using MinoVel.TemplateUpdaterComponent;
using Unity;
using Xunit;
using TreeComponent = MinoVel.ObjectTree.ObjectTree;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    /// <summary>
    /// The object tree (023) on the local PostgreSQL prepared by setup/setup-db.sh, with its
    /// initial tree, answering through the bus that BusRegister makes.
    /// </summary>
    public sealed class ObjectTreeTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly UnityContainer _container = new UnityContainer();
        private readonly DynamicData _options = TestNode.Options();
        private readonly List<IDisposable> _components = new List<IDisposable>();
        private readonly IBusManager _bus;
        private readonly ITreeClient _client;
        private readonly BlockingCollection<NodeChange> _changes = new BlockingCollection<NodeChange>();
        private readonly Node _objectFolder;

        public ObjectTreeTests()
        {
            new BusRegister().Register(_options, _container);
            new TreeRegister().Register(_options, _container);
            new NativeTemplates().Register(_options, _container);
            Start(new TreeComponent());
            _bus = _container.Resolve<IBusManager>();
            _client = _bus.CreateTreeClient("test");
            _client.NodesChanged += (s, e) => { foreach (var change in e.Data) _changes.Add(change); };
            _client.SubscribeAll(ENodeContent.FullNode);
            _objectFolder = Request(new NodeByTags(false, ENodeContent.Map, "$ObjectFolder")).GetNodes().Single();
        }

        public void Dispose()
        {
            _client.Dispose();
            _components.ForEach(c => c.Dispose());
            _container.Dispose();
        }

        private T Start<T>(T component) where T : Infrastructure.Interfaces.ISupplierComponent
        {
            component.Initialize(_options, _container);
            _components.Insert(0, component);
            return component;
        }

        private TreeResponse Request(params TreeRequestItemBase[] items) => Await(_client.RequestEntities(items));

        private Node Load(Guid id) => Request(new NodesById(ENodeContent.FullNode, id)).GetNodes().SingleOrDefault();

        /// <summary>
        /// Sends the operations as one change request and waits until the tree pushes the change
        /// of the given node.
        /// </summary>
        private NodeChange Save(Guid nodeId, params NodeDomainOperation[] operations)
        {
            _client.SendChangeRequest(operations, Guid.Empty);
            return WaitChange(nodeId);
        }

        private NodeChange WaitChange(Guid nodeId)
        {
            var until = DateTime.UtcNow + Timeout;
            while (_changes.TryTake(out var change, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (change.NodeId == nodeId)
                    return change;
            }
            throw new TimeoutException("no change of node " + nodeId);
        }

        private static NodeDomainOperation Add(Node node) => new NodeDomainOperation(DomainOperation.ParseAdd(node), node.Id);

        private static NodeDomainOperation[] Add(NodeHierarchy nodes) => nodes.GetCollectionData().Select(Add).ToArray();

        private static Node NewNode(string name, Guid parentId, params NodeProperty[] properties)
        {
            var node = new Node { Id = Guid.NewGuid(), DisplayName = name, ParentId = parentId, Properties = properties.ToList() };
            foreach (var property in properties)
                property.NodeId = node.Id;
            return node;
        }

        private static NodeProperty NewProperty(string name, double value)
        {
            var id = Guid.NewGuid();
            return new NodeProperty { Id = id, DisplayName = name, DataType = EDataType.Double, Value = PropertyValue.Create(id, ValueContainer.Create(value), quality: Quality.GOOD) };
        }

        private void Delete(Node node) => Save(node.Id, new NodeDomainOperation(DomainOperation.CreateForDelete(node), node.Id));

        [Fact]
        public void TreeRequestsAreAnsweredFromTheSetUpDatabase()
        {
            var all = Request(new AllNode(ENodeContent.Map)).GetNodes().ToList();
            var root = all.Single(n => n.HasTag("$Manager"));
            var users = all.Single(n => n.HasTag("$UserFolder"));
            Assert.Contains(all, n => n.Id == _objectFolder.Id);

            var byId = new NodesById(ENodeContent.FullNode, root.Id);
            var branch = new NodeBranch(users.HierarchyPath, ENodeContent.Values);
            var response = Request(byId, branch);

            var rootBack = response.Items.Single(i => i.Id == byId.Id).Result.Cast<Node>().Single();
            Assert.Equal(root.Id, rootBack.Id);
            Assert.Equal(2, rootBack.AccessControlList.Count());
            var userNodes = response.Items.Single(i => i.Id == branch.Id).Result.Cast<Node>().ToList();
            Assert.Contains(userNodes, n => n.Id == users.Id);
            var admin = userNodes.Single(n => n.GetProperty("$Login")?.Value?.ValueContainer.GetString() == "admin");
            Assert.True(admin.HasTag("$User"));
            Assert.StartsWith(users.HierarchyPath, admin.HierarchyPath);

            // the web, OPC and outer servers lie in the components folder, hidden from the common group
            var components = all.Single(n => n.HasTag("ComponentFolder"));
            Assert.Equal(new[] { components.Id, components.Id, components.Id },
                all.Where(n => n.HasTag("$WebService") || n.HasTag("OpcServer") || n.HasTag("OuterServer")).Select(n => n.ParentId.Value));
            Assert.Contains(Load(components.Id).AccessControlList, r => r.GroupId == SecurityConstants.CommonGroup && r.Denied == EPermissionType.Read);

            // an empty id list asks for no node
            Assert.Empty(Request(new NodesById(ENodeContent.Map, new Guid[0])).GetNodes());
        }

        [Fact]
        public void ChangeRequestsAreSavedAndPushedToSubscribers()
        {
            var shop = NewNode("Цех", _objectFolder.Id);
            var pump = NewNode("Насос", _objectFolder.Id, NewProperty("Давление", 1.5));
            Save(shop.Id, Add(shop));
            var added = Save(pump.Id, Add(pump));
            Assert.Equal(EChangeType.Add, added.NodeChangeType);
            Assert.Equal(1.5, Load(pump.Id).Properties.Single(p => p.DisplayName == "Давление").Value.ValueContainer.GetDouble());

            pump.DisplayName = "Насос 2";
            Assert.Equal(EChangeType.Edit, Save(pump.Id, new NodeDomainOperation(DomainOperation.CreateForEdit(pump), pump.Id)).NodeChangeType);
            Assert.Equal("Насос 2", Load(pump.Id).DisplayName);

            pump.ParentId = shop.Id;
            Save(pump.Id, new NodeDomainOperation(DomainOperation.CreateForChangeParent(pump), pump.Id));
            var moved = Load(pump.Id);
            Assert.Equal(shop.Id, moved.ParentId);
            Assert.StartsWith(Load(shop.Id).HierarchyPath, moved.HierarchyPath);

            // deleting the parent takes the branch with it
            _client.SendChangeRequest(new[] { new NodeDomainOperation(DomainOperation.CreateForDelete(shop), shop.Id) }, Guid.Empty);
            Assert.Equal(EChangeType.Delete, WaitChange(pump.Id).NodeChangeType);
            Assert.Null(Load(pump.Id));
            Assert.Null(Load(shop.Id));
        }

        [Fact]
        public void NodeMadeFromANativeTemplateKeepsTheTemplatesProperties()
        {
            var template = new NativeTemplates().GetUserTempalte();
            var user = TemplateUpdater.CreateNodes(template);
            user.Data.ParentId = _objectFolder.Id;
            user.Data.DisplayName = "Пользователь";

            Save(user.Id, Add(user));

            var saved = Load(user.Id);
            Assert.Equal(template.Id, saved.TemplateId);
            Assert.True(saved.HasTag("$User"));
            Assert.Equal(template.PropertyTemplates.Select(p => p.Id).OrderBy(i => i), saved.Properties.Select(p => p.TemplateId.Value).OrderBy(i => i));
            foreach (var property in saved.Properties)
            {
                var propertyTemplate = template.PropertyTemplates.Single(p => p.Id == property.TemplateId);
                Assert.Equal(propertyTemplate.DisplayName, property.DisplayName);
                Assert.Equal(propertyTemplate.PropertyDataType, property.DataType);
                Assert.True(property.MatchTag(propertyTemplate.TagTemplates.Single().Name));
            }
            Assert.True(saved.GetProperty("Enable").Value.ValueContainer.GetBool());
            Delete(saved);
        }

        [Fact]
        public void TemplateChangeReachesItsInstances()
        {
            Start(new UpdaterComponent());
            var template = TemplateUpdater.CreateNodeTemplate(new NativeTemplates().GetObjectBaseTemplate());
            template.DisplayName = "Резервуар";
            template.ParentId = _objectFolder.Id;
            template.PropertyTemplates = new[]
            {
                new NodePropertyTemplate { Id = Guid.NewGuid(), ParentId = template.Id, DisplayName = "Уровень", PropertyDataType = EDataType.Double, ValueContainer = ValueContainer.Create(1.0) }
            };
            Save(template.Id, Add(template));
            var tank = TemplateUpdater.CreateNodes(template);
            tank.Data.ParentId = _objectFolder.Id;
            tank.Data.DisplayName = "Резервуар 1";
            Save(tank.Id, Add(tank));

            var temperature = new NodePropertyTemplate { Id = Guid.NewGuid(), ParentId = template.Id, DisplayName = "Температура", PropertyDataType = EDataType.Double, ValueContainer = ValueContainer.Create(20.0) };
            Assert.Equal(EChangeType.Edit, Save(template.Id, new NodeDomainOperation(DomainOperation.CreateForAdd(temperature), template.Id)).NodeChangeType);

            // the template updater rewrites the instance through its own change request
            WaitChange(tank.Id);
            var updated = Load(tank.Id);
            Assert.Equal(new[] { "Температура", "Уровень" }, updated.Properties.Select(p => p.DisplayName).OrderBy(n => n));
            Assert.Equal(20.0, updated.Properties.Single(p => p.TemplateId == temperature.Id).Value.ValueContainer.GetDouble());
            Assert.Equal("2", Request(new NodeTmplRqst(template.Id)).GetNodes().Single().GetAttrValueString("$TemplateVersion"));
            Delete(updated);
            Delete(template);
        }

        [Fact]
        public void ValueWrittenForAnObjectPropertyComesBackFromTheLoopbackChannel()
        {
            var level = NewProperty("Уровень", 1.0);
            var tank = NewNode("Резервуар", _objectFolder.Id, level);
            Save(tank.Id, Add(tank));
            var loopback = Start(new LoopbackManager());
            loopback.OnInitializeFinished(_container);
            var channel = _bus.CreateChannelClient("test channel");
            _components.Insert(0, channel);
            var request = new[] { new RequestArchiveItem(level.Id, EPropArchType.Current, EDiscreteType.None, 0) };
            Func<double?> read = () => Await(channel.RequestArchive(request, DateTime.MinValue, DateTime.MaxValue, CancellationToken.None)).SingleOrDefault()?.ValueContainer.GetDouble();

            Assert.True(Eventually(() => Await(channel.GetPublishedProperties()).Contains(level.Id)), "the loopback channel did not publish the property");
            Assert.Equal(1.0, read());
            channel.SendPropertyChangedRequest(PropertyValue.Create(level.Id, ValueContainer.Create(42.0), quality: Quality.GOOD));

            Assert.True(Eventually(() => read() == 42.0), "the written value did not come back");
            Delete(tank);
        }
    }
}
