using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using Unity;
using Xunit;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    public sealed class BusTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly UnityContainer _container = new UnityContainer();
        private readonly IBusManager _bus;

        public BusTests()
        {
            new BusRegister().Register(new DynamicData(), _container);
            _bus = _container.Resolve<IBusManager>();
        }

        public void Dispose()
        {
            _container.Dispose();
        }

        private static PropertyValue Value(Guid id, double v)
        {
            return PropertyValue.Create(id, ValueContainer.Create(v));
        }

        [Fact]
        public void TreeRequestIsAnsweredByTheTreeServer()
        {
            var server = _bus.CreateTreeServer("tree");
            server.NodeRequested += (s, e) => e.SetResponse(new TreeResponse(e.Items.Cast<NodesById>().Select(i =>
                new TreeResponseItem { Id = i.Id, Result = i.NodeIds.Select(id => new Node { Id = id, DisplayName = "n" }).ToArray() })));
            server.PublishAllNodes();
            var nodeId = Guid.NewGuid();

            var response = Await(_bus.CreateTreeClient("client").RequestEntities(new NodesById(ENodeContent.FullNode, nodeId)));

            Assert.Equal(nodeId, response.GetNodes().Single().Id);
        }

        [Fact]
        public void TreeChangesFollowTheClientsSubscription()
        {
            var server = _bus.CreateTreeServer("tree");
            server.PublishAllNodes();
            var client = _bus.CreateTreeClient("client");
            var changes = new BlockingCollection<NodesChangedArgs>();
            client.NodesChanged += (s, e) => changes.Add(e);
            Node first = new Node { Id = Guid.NewGuid() }, second = new Node { Id = Guid.NewGuid() };
            Func<Guid> next = () => changes.TryTake(out var e, Timeout) ? e.Data.Single().NodeId : Guid.Empty;

            client.SubscribeNodes(ENodeContent.FullNode, new[] { first.Id });
            server.SendChanges(new[] { new NodeChange(first, EChangeType.Edit), new NodeChange(second, EChangeType.Edit) }, Guid.Empty);
            Assert.Equal(first.Id, next());

            // unsubscribing the last node leaves nothing subscribed, not every node
            client.Unsubscribe(new[] { first.Id });
            server.SendChanges(new[] { new NodeChange(first, EChangeType.Edit) }, Guid.Empty);
            client.UnsubscribeAll();
            server.SendChanges(new[] { new NodeChange(first, EChangeType.Edit) }, Guid.Empty);
            client.SubscribeNodes(ENodeContent.FullNode, new[] { second.Id });
            server.SendChanges(new[] { new NodeChange(second, EChangeType.Edit) }, Guid.Empty);
            Assert.Equal(second.Id, next());
        }

        [Fact]
        public void SentValuesReachOnlyTheirSubscribers()
        {
            var server = _bus.CreateDataServer("data");
            server.PublishAllProperties();
            var client = _bus.CreateDataClient("client");
            var received = new TaskCompletionSource<ValuesChangedArgs>();
            client.ValuesChanged += (s, e) => received.TrySetResult(e);
            Guid wanted = Guid.NewGuid(), other = Guid.NewGuid();
            client.SubscribeProperties(wanted);

            server.SendProperties(new[] { Value(other, 1), Value(wanted, 2) });

            var value = Await(received.Task).PropertyValues.Single();
            Assert.Equal(wanted, value.PropertyId);
            Assert.Equal(2, value.ValueContainer.GetDouble());
        }

        [Fact]
        public void ArchiveRequestIsAnsweredByThePublishingServer()
        {
            var server = _bus.CreateDataServer("archive");
            server.DataRequested += (s, e) => e.SetResponse(e.RequestItems.Select(i => Value(i.PropertyId, 5)).ToArray());
            server.PublishAllProperties();
            var id = Guid.NewGuid();

            var values = Await(_bus.CreateDataClient("client").RequestArchive(new[] { new RequestArchiveItem { PropertyId = id } },
                DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, CancellationToken.None));

            Assert.Equal(id, values.Single().PropertyId);
            Assert.True(_bus.CreateDataClient("client").RequestArchive(new[] { new RequestArchiveItem { PropertyId = id } },
                DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, new CancellationToken(true)).IsCanceled);
        }

        [Fact]
        public void RegisteredEventIsPushedToSubscribersOfItsKind()
        {
            var server = _bus.CreateEventServer("logger");
            var registered = new TaskCompletionSource<EventDesc[]>();
            server.EventsRegisterRequesting += (s, e) =>
            {
                registered.TrySetResult(e.ToArray());
                server.SendEvents(e);
            };
            server.PublishAllNodeEvents();
            var subscriber = _bus.CreateEventClient("alarms");
            var pushed = new TaskCompletionSource<EventDesc[]>();
            subscriber.EventsOccurred += (s, e) => pushed.TrySetResult(e.ToArray());
            subscriber.SubscribeAll(EEventContent.OnlyAlarms);
            var node = Guid.NewGuid();

            _bus.CreateEventClient("calc").SendEventsRegisterRequest(new[]
            {
                new EventDesc(null, DateTime.UtcNow, EEventLogType.UserMessage, node, null, null, null, "text"),
                new EventDesc(null, DateTime.UtcNow, EEventLogType.AlarmBegin, node, null, null, null, "alarm")
            });

            Assert.Equal(2, Await(registered.Task).Length);
            Assert.Equal(EEventLogType.AlarmBegin, Await(pushed.Task).Single().EventType);
        }

        [Fact]
        public void ChannelPublicationsReachClientsWithTheirIds()
        {
            var server = _bus.CreateChannelServer("channel");
            var client = _bus.CreateChannelClient("client");
            var published = new TaskCompletionSource<PublishArgs>();
            var unpublished = new TaskCompletionSource<PublishArgs>();
            client.PropertiesPublished += (s, e) => published.TrySetResult(e);
            client.PropertiesUnpublished += (s, e) => unpublished.TrySetResult(e);
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };

            server.PublishProperties(ids);
            Assert.Equal(ids, Await(published.Task).Ids);
            Assert.Equal(ids.OrderBy(i => i), Await(client.GetPublishedProperties()).OrderBy(i => i));

            server.UnpublishProperties(new[] { ids[0] });
            Assert.Equal(new[] { ids[0] }, Await(unpublished.Task).Ids);
            Assert.Equal(new[] { ids[1] }, Await(server.GetPublishedProperties()));
        }
    }
}
