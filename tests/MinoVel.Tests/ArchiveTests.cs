using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MinoVel.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Value;
using MinoVel.Templates;
using Unity;
using Xunit;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    /// <summary>
    /// The archive purge deletes every old record, so these tests and the node's start (with its
    /// archiver) run apart from the others.
    /// </summary>
    [CollectionDefinition(nameof(ArchiveTests), DisableParallelization = true)]
    public sealed class ArchiveCollection
    {
    }

    /// <summary>
    /// The archiver (015) and the event logger (021) started as the node starts them, beside the
    /// object tree, on the bus and the repositories that the registrators register, against the
    /// local PostgreSQL with its initial tree.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public sealed class ArchiveTests : IDisposable
    {
        private readonly DynamicData _options = TestNode.Options();
        private readonly List<IDisposable> _started = new List<IDisposable>();
        private readonly DateTime _now = Ms(DateTime.UtcNow);
        private UnityContainer _container;
        private IBusManager _bus;
        private ITreeClient _tree;

        public ArchiveTests()
        {
            Boot();
        }

        /// <summary>As the node boots: the registrators fill a new container, the object tree starts.</summary>
        private void Boot()
        {
            _container?.Dispose();
            _container = new UnityContainer();
            new BusRegister().Register(_options, _container);
            new TreeRegister().Register(_options, _container);
            new NativeTemplates().Register(_options, _container);
            _bus = _container.Resolve<IBusManager>();
            Start(new ObjectTree.ObjectTree());
            _tree = _bus.CreateTreeClient("test");
        }

        /// <summary>As the node stops its components.</summary>
        private void Stop()
        {
            _started.ForEach(c => c.Dispose());
            _started.Clear();
        }

        public void Dispose()
        {
            Stop();
            _container.Dispose();
        }

        private static DateTime Ms(DateTime t) => new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);

        private static void WaitFor(Func<bool> condition) => Assert.True(Eventually(condition), "not done in time");

        /// <summary>As SupplierCoreBase starts a component.</summary>
        private T Start<T>(T component) where T : ISupplierComponent, IDisposable
        {
            component.Initialize(_options, _container);
            _started.Insert(0, component);
            component.OnInitializeFinished(_container);
            return component;
        }

        private T Repository<T>() => _container.Resolve<IRepositoryManager<T>>().GetRepository();

        private static PropertyValue Value(Guid propertyId, double v, DateTime time) =>
            PropertyValue.Create(propertyId, ValueContainer.Create(v), time);

        private Node Load(Guid nodeId) => Await(_tree.RequestEntities(new NodesById(ENodeContent.Map, nodeId))).GetNodes().SingleOrDefault();

        /// <summary>An archived property of a new node in the object folder, saved through the tree.</summary>
        private NodeProperty AddProperty(Action<NodeProperty> setUp = null)
        {
            var folder = Await(_tree.RequestNodes(ENodeContent.Map, false, "$ObjectFolder")).GetNodes().Single();
            var node = new Node { Id = Guid.NewGuid(), DisplayName = "Насос", ParentId = folder.Id };
            var prop = new NodeProperty { Id = Guid.NewGuid(), NodeId = node.Id, DisplayName = "Давление", DataType = EDataType.Double, IsArchive = true };
            setUp?.Invoke(prop);
            node.Properties = new List<NodeProperty> { prop };
            _tree.SendChangeRequest(new NodeDomainOperation(DomainOperation.ParseAdd(node), node.Id), Guid.Empty);
            WaitFor(() => Load(node.Id) != null);
            return prop;
        }

        private IEnumerable<PropertyValue> Request(IDataClient client, Guid propertyId, EPropArchType type, DateTime from, DateTime to,
            EDiscreteType discreteType = EDiscreteType.None, double discretePeriod = 0) =>
            Await(client.RequestArchive(new[] { new RequestArchiveItem(propertyId, type, discreteType, discretePeriod) }, from, to, CancellationToken.None));

        /// <summary>A started archiver and a client whose request it has answered.</summary>
        private IDataClient StartArchiver(Guid propertyId)
        {
            Start(new Minovel.Archiver.Archiver());
            var client = _bus.CreateDataClient("client");
            Request(client, propertyId, EPropArchType.Archive, _now, _now);
            return client;
        }

        private IEnumerable<PropertyValue> Stored(params Guid[] propertyIds)
        {
            using (var repo = Repository<IArchiveRepository>())
                return repo.GetData(propertyIds, _now.AddDays(-100), _now.AddDays(1)).ToList();
        }

        [Fact]
        public void ValueWrittenThroughTheBusIsArchivedAndReturnedRawAndAveraged()
        {
            var prop = AddProperty();
            Start(new Minovel.Archiver.Archiver());
            var client = _bus.CreateDataClient("client");
            // The archiver answers requests once it has loaded the tree.
            Assert.Empty(Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now));

            client.SendPropertyChangedRequest(new[] { Value(prop.Id, 2, _now.AddSeconds(-20)), Value(prop.Id, 4, _now.AddSeconds(-10)) });
            // Values not yet saved are answered from the archiver's queue; stopping it saves them.
            Assert.Equal(2, Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now).Count());
            Stop();
            WaitFor(() => Stored(prop.Id).Count() == 2);

            Boot();
            Start(new Minovel.Archiver.Archiver());
            client = _bus.CreateDataClient("client");
            var raw = Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now);
            Assert.Equal(new[] { 2.0, 4.0 }, raw.OrderBy(v => v.CreationTime).Select(v => v.ValueContainer.GetDouble()));
            var avg = Request(client, prop.Id, EPropArchType.AvgForPeriod, _now.AddHours(-1), _now).Single();
            Assert.Equal(3.0, avg.ValueContainer.GetDouble());
            Assert.Equal(_now, avg.CreationTime);
        }

        [Fact]
        public void ValuesQueuedWhileTheQueueIsTakenForSavingAreKept()
        {
            // the archiver's queue (internal) filled from the bus's thread while the save takes it
            var type = typeof(Minovel.Archiver.Archiver).Assembly.GetType("Minovel.Archiver.Context");
            var queue = Activator.CreateInstance(type, true);
            Func<IEnumerable<PropertyValue>> take = () => (IEnumerable<PropertyValue>)type.GetMethod("ClearAndGetQueue").Invoke(queue, null);
            const int sent = 100000;
            var writer = new Thread(() =>
            {
                for (var i = 0; i < sent; i++)
                    type.GetMethod("EnqeueValues").Invoke(queue, new object[] { new List<PropertyValue> { Value(Guid.Empty, i, _now) } });
            });
            writer.Start();
            var taken = 0;
            while (writer.IsAlive)
                taken += take().Count();
            Assert.Equal(sent, taken + take().Count());
        }

        [Fact]
        public void RecordsOlderThanTheRetentionArePurged()
        {
            // The initial tree keeps archives for 30 days.
            var prop = AddProperty();
            using (var repo = Repository<IArchiveRepository>())
                repo.SaveArchiveValues(new[] { Value(prop.Id, 1, _now.AddDays(-40)), Value(prop.Id, 2, _now.AddDays(-20)) });

            Start(new Minovel.Archiver.Archiver());

            WaitFor(() => Stored(prop.Id).Count() == 1);
            Assert.Equal(2.0, Stored(prop.Id).Single().ValueContainer.GetDouble());
        }

        /// <summary>Gives no repository the first time, as with the database out of reach.</summary>
        private sealed class OutOfReachOnce : IRepositoryManager<IArchiveRepository>
        {
            private readonly IRepositoryManager<IArchiveRepository> _manager;
            public volatile bool Failed;

            public OutOfReachOnce(IRepositoryManager<IArchiveRepository> manager) => _manager = manager;

            public IArchiveRepository GetRepository()
            {
                if (Failed)
                    return _manager.GetRepository();
                Failed = true;
                throw new InvalidOperationException("database out of reach");
            }

            public void Dispose() { }
        }

        [Fact]
        public void ArchiverGoesOnAfterTheDatabaseWasOutOfReachOnce()
        {
            var prop = AddProperty();
            var manager = new OutOfReachOnce(_container.Resolve<IRepositoryManager<IArchiveRepository>>());
            _container.RegisterInstance<IRepositoryManager<IArchiveRepository>>(manager);
            Start(new Minovel.Archiver.Archiver());
            WaitFor(() => manager.Failed);

            Assert.Empty(Request(_bus.CreateDataClient("client"), prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now));
        }

        [Fact]
        public void LoginEventIsSavedAndReturnedForItsNode()
        {
            Start(new EventLogger.EventLogger());
            var userId = Guid.NewGuid();
            Func<IEnumerable<EventDesc>> request = () =>
                Await(_bus.CreateEventClient("client").RequireEvents(new[] { userId }, _now.AddHours(-1), _now.AddHours(1), CancellationToken.None));
            Assert.Empty(request());

            _bus.CreateEventClient("login").SendEventsRegisterRequest(EventDesc.CreateAuthEventDesc(userId, EEventLogType.LoginSuccess, "127.0.0.1", "admin", _now));
            WaitFor(() => request().Any());
            Stop();
            using (var repo = Repository<IEventLogRepository>())
                WaitFor(() => repo.GetEvents(new[] { userId }, _now.AddHours(-1), _now.AddHours(1)).Any());

            Boot();
            Start(new EventLogger.EventLogger());
            var saved = request().Single();
            Assert.Equal(EEventLogType.LoginSuccess, saved.EventType);
            Assert.Equal(userId, saved.UserId);
        }

        [Fact]
        public void TubeFilterArchivesOnlyValuesLeavingTheTube()
        {
            var prop = AddProperty(p =>
            {
                p.ArchFilterType = EArchFilter.AbsoluteTube;
                p.TubeLimit = 1;
            });
            var client = StartArchiver(prop.Id);

            client.SendPropertyChangedRequest(new[] { 10, 10.5, 12 }.Select((v, i) => Value(prop.Id, v, _now.AddSeconds(i - 10))));

            var archived = Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now);
            Assert.Equal(new[] { 10.0, 12.0 }, archived.OrderBy(v => v.CreationTime).Select(v => v.ValueContainer.GetDouble()));
        }

        [Fact]
        public void TubeFilterSetUpWithALimitOfZeroWorksOnceTheLimitIsSet()
        {
            var prop = AddProperty(p =>
            {
                p.ArchFilterType = EArchFilter.AbsoluteTube;
                p.TubeLimit = 0;
            });
            var client = StartArchiver(prop.Id);
            _tree.SendChangeRequest(new NodeDomainOperation(new[] { prop.SetAttrValue("TubeLimit", 1.0) }, prop.NodeId), Guid.Empty);

            // Values half a unit apart pass until the archiver has the limit, then stay in the tube.
            var sent = 0;
            WaitFor(() =>
            {
                var time = _now.AddMinutes(-30).AddSeconds(++sent);
                client.SendPropertyChangedRequest(new[] { Value(prop.Id, 10 + sent % 2 * 0.5, time) });
                return Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now).Max(v => v.CreationTime) < time;
            });
            client.SendPropertyChangedRequest(new[] { Value(prop.Id, 12, _now.AddMinutes(-10)) });
            Assert.Equal(12.0, Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now).OrderBy(v => v.CreationTime).Last().ValueContainer.GetDouble());
        }

        [Fact]
        public void ValueOfAnotherTypeIsConvertedToThePropertysType()
        {
            var prop = AddProperty();
            var client = StartArchiver(prop.Id);

            client.SendPropertyChangedRequest(new[]
            {
                PropertyValue.Create(prop.Id, ValueContainer.Create(5), _now.AddSeconds(-2)),
                PropertyValue.Create(prop.Id, ValueContainer.Create("пять"), _now.AddSeconds(-1))
            });

            var archived = Request(client, prop.Id, EPropArchType.Archive, _now.AddHours(-1), _now).OrderBy(v => v.CreationTime).ToList();
            Assert.All(archived, v => Assert.Equal(EDataType.Double, v.DataType));
            Assert.Equal(5.0, archived[0].ValueContainer.GetDouble());
            Assert.Equal(Quality.GOOD, archived[0].Quality);
            Assert.Equal(Quality.BAD_CONVERT, archived[1].Quality);
        }

        [Fact]
        public void SumIsSlicedByTheDiscretePeriod()
        {
            var prop = AddProperty();
            var client = StartArchiver(prop.Id);
            var from = _now.AddMinutes(-2);

            client.SendPropertyChangedRequest(new[] { Value(prop.Id, 1, from.AddSeconds(10)), Value(prop.Id, 2, from.AddSeconds(70)), Value(prop.Id, 3, from.AddSeconds(80)) });

            var sums = Request(client, prop.Id, EPropArchType.SumForPeriod, from, _now, EDiscreteType.Minute, 1);
            Assert.Equal(new[] { Tuple.Create(from.AddMinutes(1), 1.0), Tuple.Create(_now, 5.0) },
                sums.Select(v => Tuple.Create(v.CreationTime, v.ValueContainer.GetDouble())));

            // a reversed range cannot be sliced: the request is refused, not left unanswered
            var refused = Assert.Throws<AggregateException>(() => Request(client, prop.Id, EPropArchType.SumForPeriod, _now, from, EDiscreteType.Minute, 1));
            Assert.IsType<ArgumentException>(refused.GetBaseException());
        }

        [Fact]
        public void RemovedPropertyLosesItsArchive()
        {
            var prop = AddProperty();
            using (var repo = Repository<IArchiveRepository>())
                repo.SaveArchiveValues(new[] { Value(prop.Id, 1, _now.AddDays(-1)) });
            StartArchiver(prop.Id);

            _tree.SendChangeRequest(new NodeDomainOperation(new[] { DomainOperation.CreateForDelete(prop) }, prop.NodeId), Guid.Empty);

            WaitFor(() => !Stored(prop.Id).Any());
        }

        private IEnumerable<EventDesc> Events(Guid nodeId) =>
            Await(_bus.CreateEventClient("client").RequireEvents(new[] { nodeId }, _now.AddHours(-1), _now.AddHours(1), CancellationToken.None));

        [Fact]
        public void SiblingsRemovedTogetherAreLoggedOnceEachForTheirParent()
        {
            var parent = AddProperty().NodeId;
            Start(new EventLogger.EventLogger());
            var children = new[] { "Насос 1", "Насос 2" }.Select(n => new Node { Id = Guid.NewGuid(), DisplayName = n, ParentId = parent }).ToArray();
            _tree.SendChangeRequest(children.Select(c => new NodeDomainOperation(DomainOperation.ParseAdd(c), c.Id)).ToArray(), Guid.Empty);
            WaitFor(() => children.All(c => Load(c.Id) != null));
            Assert.Empty(Events(parent));

            _tree.SendChangeRequest(children.Select(c => new NodeDomainOperation(new[] { DomainOperation.CreateForDelete(c) }, c.Id)).ToArray(), Guid.NewGuid());

            WaitFor(() => Events(parent).Any());
            Assert.Equal(children.Select(c => c.Id.ToString()).OrderBy(d => d), Events(parent).Select(e => e.Description).OrderBy(d => d));
        }

        [Fact]
        public void AlarmAcknowledgedOnANodeCreatedAfterTheStartIsLogged()
        {
            Start(new EventLogger.EventLogger());
            Assert.Empty(Events(Guid.NewGuid()));
            var link = Guid.NewGuid();
            var userId = Guid.NewGuid();
            var node = new Node { Id = Guid.NewGuid(), DisplayName = "Насос", ParentId = AddProperty().NodeId };
            var alarm = new NodeProperty { Id = Guid.NewGuid(), NodeId = node.Id, DisplayName = "Авария", DataType = EDataType.Alarm };
            alarm.SetAttributeValue("PropertyLink", link);
            node.Properties = new List<NodeProperty> { alarm };
            _tree.SendChangeRequest(new NodeDomainOperation(DomainOperation.ParseAdd(node), node.Id), userId);
            WaitFor(() => Events(node.Id).Any());

            _bus.CreateCommandServer("web").SendProperties(new[] { PropertyValue.Create(alarm.Id,
                ValueContainer.Create(new AlarmInstance { UserId = userId, AckTime = _now, Message = "Авария" }), _now, userId: userId) });

            WaitFor(() => Events(node.Id).Any(e => e.EventType == EEventLogType.AlarmAck));
            Assert.Equal(link, Events(node.Id).Single(e => e.EventType == EEventLogType.AlarmAck).PropertyId);
        }

        [Fact]
        public void ValueChangedByAUserIsLoggedForItsNode()
        {
            var prop = AddProperty();
            Start(new EventLogger.EventLogger());
            Func<IEnumerable<EventDesc>> request = () =>
                Await(_bus.CreateEventClient("client").RequireEvents(new[] { prop.NodeId }, _now.AddHours(-1), _now.AddHours(1), CancellationToken.None));
            Assert.Empty(request());
            var userId = Guid.NewGuid();

            _bus.CreateCommandServer("web").SendProperties(new[] { PropertyValue.Create(prop.Id, ValueContainer.Create(2.0), _now, userId: userId) },
                new[] { Value(prop.Id, 1, _now.AddMinutes(-1)) });

            WaitFor(() => request().Any());
            var logged = request().Single();
            Assert.Equal(EEventLogType.PropertyValueChanged, logged.EventType);
            Assert.Equal(prop.Id, logged.PropertyId);
            Assert.Equal(1.0, logged.OldValue.GetDouble());
        }
    }
}
