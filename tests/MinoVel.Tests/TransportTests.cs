using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MinoVel.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Core.Protocol;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Value;
using MinoVel.OuterServer.Models;
using Messaging;
using Queues;
using Queues.HybridMQ;
using Queues.Old;
using Queues.PlainFileMQ;
using Unity;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The network transport (MwTransport over gates and the UDP packet transport, 009, 012, 033),
    /// its queues (006) and the outer server (027), on 127.0.0.1. They run apart from the other
    /// collections: started beside them, Mono's assembly loading now and then crashed the test host.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public sealed class TransportTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<IDisposable> _started = new List<IDisposable>();

        public void Dispose()
        {
            foreach (var d in Enumerable.Reverse(_started))
                d.Dispose();
            var storage = Path.Combine(Path.GetDirectoryName(typeof(HybridQueue).Assembly.Location), "Storage");
            if (Directory.Exists(storage))
                foreach (var file in Directory.GetFiles(storage, "*" + _run + "*"))
                    File.Delete(file);
        }

        private T Started<T>(T d) where T : IDisposable
        {
            _started.Add(d);
            return d;
        }

        /// <summary>
        /// A client transport with a file queue (the default) that collects what it receives.
        /// </summary>
        private MwTransport Client(string name, BlockingCollection<TransportMessageReceivedEventArgs> received)
        {
            var client = Started(new MwTransport("client" + _run, name));
            client.MessageReceived += (s, e) => received.Add(e);
            client.Start();
            return client;
        }

        internal static NetworkMessage Next(BlockingCollection<TransportMessageReceivedEventArgs> received, string type)
        {
            TransportMessageReceivedEventArgs e;
            while (received.TryTake(out e, Timeout))
                if (e.Message.Type == type)
                    return e.Message;
            throw new TimeoutException("no " + type);
        }

        [Fact]
        public void MessageSentBeforeConnectingReachesTheServerAndTheAnswerComesBack()
        {
            var atServer = new BlockingCollection<TransportMessageReceivedEventArgs>();
            var server = Started(new MwTransport("server" + _run, "main"));
            server.MessageReceived += (s, e) =>
            {
                atServer.Add(e);
                server.Send(e.ServerId, new NetworkMessage("Answer", new DynamicData("Text", e.Message.Data.GetString("Text"))));
            };
            var port = MwTransport.GetFreeTcpPort();
            server.Start(port);
            var atClient = new BlockingCollection<TransportMessageReceivedEventArgs>();
            var client = Client("main", atClient);
            // Longer than one packet, so it crosses in several parts.
            var text = string.Concat(Enumerable.Repeat("0123456789", 500));

            client.Send("Server", new NetworkMessage("Question", new DynamicData("Text", text)));
            client.ConnectToServer("Server", "127.0.0.1", port);
            // A transport that was not started has nothing to connect with, and no error.
            Started(new MwTransport("idle" + _run, "main")).ConnectToServer("Server", "127.0.0.1", port);

            Assert.True(atServer.TryTake(out var question, Timeout), "nothing reached the server");
            Assert.Equal("client" + _run, question.ServerId);
            Assert.Equal(text, question.Message.Data.GetString("Text"));
            Assert.Equal(text, Next(atClient, "Answer").Data.GetString("Text"));
            Assert.True(client.Connected("server"));
        }

        [Fact]
        public void LocalPipeGivesOneEventForEachMessage()
        {
            var server = new LocalConnectionServer("pipe" + _run);
            var client = new LocalConnectionClient("pipe" + _run);
            var received = new BlockingCollection<string>();
            server.Received += (s, e) => received.Add(e.Message);
            server.Start();
            client.Start();
            try
            {
                // Longer than one read of the pipe, and a second message right after it.
                var text = string.Concat(Enumerable.Repeat("Сообщение ", 100));
                client.Write(text);
                client.Write("второе");

                Assert.True(received.TryTake(out var first, Timeout), "nothing reached the server");
                Assert.Equal(text, first);
                Assert.True(received.TryTake(out var second, Timeout), "no second message");
                Assert.Equal("второе", second);
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void HybridQueueReadsWhatItsFileKeptBeforeNewMessages()
        {
            var name = "queue-" + _run;
            using (var file = new PlainFileMessageQueue(name))
            {
                file.Enqueue(new byte[] { 1 });
                file.Enqueue(new byte[] { 2 });
                file.Enqueue(new byte[] { 3 });
                file.Dequeue(1);
            }

            using (var queue = new HybridQueue(name))
            {
                queue.Enqueue(new byte[] { 4 });
                Assert.Equal(new byte[] { 2, 3, 4 }, queue.Top(10).Select(m => m[0]));

                queue.Dequeue(3);
                Assert.Equal(0, queue.MessageCount);
            }
            using (var file = new PlainFileMessageQueue(name))
                Assert.Equal(0, file.MessageCount);
        }

        [Fact]
        public void OldFileQueueWhoseFileIsHeldElsewhereFailsToOpen()
        {
            var name = "old-" + _run;
            using (new OldFileMessageQueue(name))
                Assert.ThrowsAny<IOException>(() => new OldFileMessageQueue(name));
        }

        [Fact]
        public void ShortQueueDropsTheOldestBeyondItsCapacity()
        {
            var queue = new ShortMessageQueue(2);
            queue.Enqueue(new byte[] { 1 });
            queue.Enqueue(new byte[] { 2 });
            queue.Enqueue(new byte[] { 3 });

            Assert.Equal(new byte[] { 2, 3 }, queue.Top(10).Select(m => m[0]));
        }

        [Fact]
        public void OuterServerClientGetsTheTreeAndTheChangesOfItsProperties()
        {
            var container = Started(new UnityContainer());
            new BusRegister().Register(new DynamicData(), container);
            Guid node = Guid.NewGuid(), prop = Guid.NewGuid(), other = Guid.NewGuid();
            container.RegisterInstance<ICache>(new Cache(node, prop, Value(prop, 1)));
            int treePort = MwTransport.GetFreeTcpPort(), dataPort = MwTransport.GetFreeTcpPort();
            var outer = Started(new OuterServer.OuterServer());
            outer.Initialize(new DynamicData { { "TreePort", treePort.ToString() }, { "DataPort", dataPort.ToString() } }, container);
            outer.OnInitializeFinished(container);
            var received = new BlockingCollection<TransportMessageReceivedEventArgs>();
            var tree = Client("tree", received);
            var data = Client("data", received);
            tree.ConnectToServer("outer", "127.0.0.1", treePort);
            data.ConnectToServer("outer", "127.0.0.1", dataPort);

            tree.Send("outer", new NetworkMessage("Subscribe"));
            var desc = Next(received, "SubscribeResponse").Data.GetCollection<NodeDesc>("Tree").Single();
            Assert.Equal(node, desc.Id);
            Assert.Equal(prop, desc.Properties.Single().Id);

            data.Send("outer", new NetworkMessage("Subscribe", new DynamicData("IDList", new List<Guid> { prop })));
            var current = Next(received, "SubscribeResponse").Data.GetCollection<PropertyValue>("PropertyValues").Single();
            Assert.Equal(1, current.ValueContainer.GetDouble());

            container.Resolve<IBusManager>().CreateDataServer("channel").SendProperties(new[] { Value(other, 5), Value(prop, 2) });
            var changed = Next(received, "PropertyValueChanged").Data.GetCollection<PropertyValue>("PropertyValues").Single();
            Assert.Equal(prop, changed.PropertyId);
            Assert.Equal(2, changed.ValueContainer.GetDouble());
        }

        private static PropertyValue Value(Guid id, double v)
        {
            return PropertyValue.Create(id, ValueContainer.Create(v));
        }

        /// <summary>
        /// The configuration cache the outer server reads (in the node, the web server's cache):
        /// one node with one property and its current value.
        /// </summary>
        private sealed class Cache : ICache
        {
            private readonly Item _node;
            private readonly PropertyValue _value;

            public Cache(Guid node, Guid prop, PropertyValue value)
            {
                _node = new Item { Id = node, DisplayName = "node", Properties = new[] { new Item { Id = prop, DisplayName = "prop" } } };
                _value = value;
            }

            public IEnumerable<INodeCache> GetObjects(IEnumerable<Guid> groups) => new[] { _node };
            public IEnumerable<PropertyValue> GetValues(IEnumerable<Guid> props) => props.Where(p => p == _value.PropertyId).Select(p => _value);
            public INodeCache FindNode(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowed) => throw new NotSupportedException();
            public IPropCache FindProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowed) => throw new NotSupportedException();
            public bool ContainsInObjects(Guid id) => throw new NotSupportedException();
            public IEnumerable<INodeCache> GetNodeChilden(Guid id, IEnumerable<Guid> groups) => throw new NotSupportedException();
            public INodeCache GetObjectsRootNode(IEnumerable<Guid> groups, out EPermissionType allowed) => throw new NotSupportedException();
            public event EventHandler<IEnumerable<INodeChange>> CacheUpdated { add { } remove { } }
        }

        private sealed class Item : INodeCache, IPropCache
        {
            public Guid Id { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public Guid? ParentId { get; set; }
            public IEnumerable<IPropCache> Properties { get; set; }
            public string HierarchyPath { get; set; }
            public EDataType DataType { get; set; }
            public bool IsArchive { get; set; }
            public bool ReadOnly { get; set; }
            public string Format { get; set; }
            public string MeasUnit { get; set; }
            public PropertyValue Value { get; set; }
            public IEnumerable<AccessControlRecord> AccessControlList { get; set; }
            public bool NoInherit { get; set; }
            public EPermissionType AvailablePermissions { get; set; }
            public IEnumerable<string> Tags { get; set; }
        }
    }
}
