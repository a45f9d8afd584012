using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using MinoVel.Suppliers.Core;
using MinoVel.Templates;
using MinoVel.Templates.Fb;
using Unity;
using Xunit;
using static MinoVel.Tests.Wait;

namespace MinoVel.Tests
{
    /// <summary>
    /// The calculator (018) and the channel host (019) in the node as SupplierCoreBase starts
    /// it, with the node's archiver, so they run apart from the other tests: objects and channels
    /// are saved through the tree, values are written and read through the buses.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public sealed class NodeJobTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly SupplierCoreBase _node = new SupplierCoreBase();
        private readonly IBusManager _bus;
        private readonly ITreeClient _tree;
        private readonly IDataClient _data;
        private readonly BlockingCollection<PropertyValue> _values = new BlockingCollection<PropertyValue>();
        private readonly NativeTemplates _templates = new NativeTemplates();
        private readonly List<Node> _saved = new List<Node>();

        public NodeJobTests()
        {
            var options = TestNode.Options();
            options.Add("SupplierId", Guid.NewGuid().ToString());
            TestNode.Start(_node, options);
            _bus = StartProbe.Container.Resolve<IBusManager>();
            _tree = _bus.CreateTreeClient("test");
            _data = _bus.CreateDataClient("test");
            _data.ValuesChanged += (s, e) => { foreach (var v in e.PropertyValues) _values.Add(v); };
            _data.SubscribeAll();
        }

        public void Dispose()
        {
            foreach (var node in _saved)
            {
                _tree.SendChangeRequest(new[] { new NodeDomainOperation(DomainOperation.CreateForDelete(node), node.Id) }, Guid.Empty);
                var until = DateTime.UtcNow + Timeout;
                while (Await(_tree.RequestEntities(new NodesById(ENodeContent.Map, node.Id))).GetNodes().Any() && DateTime.UtcNow < until)
                    Thread.Sleep(100);
            }
            _tree.Dispose();
            _data.Dispose();
            _node.Dispose();
        }

        /// <summary>The next matching value of the property that the node sends on the data bus.</summary>
        private PropertyValue Next(Guid propertyId, Func<PropertyValue, bool> match, TimeSpan wait)
        {
            var until = DateTime.UtcNow + wait;
            while (_values.TryTake(out var value, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (value.PropertyId == propertyId && match(value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Writes the values through the data bus, again until the property gets a value that
        /// matches: the calculator subscribes the inputs of a new task once it has loaded it.
        /// </summary>
        private PropertyValue WriteUntil(Guid propertyId, Func<PropertyValue, bool> match, params (Guid id, ValueContainer value)[] values)
        {
            var until = DateTime.UtcNow + Timeout;
            while (DateTime.UtcNow < until)
            {
                _data.SendPropertyChangedRequest(values.Select(v => PropertyValue.Create(v.id, v.value, quality: Quality.GOOD)).ToArray());
                var next = Next(propertyId, match, TimeSpan.FromSeconds(1));
                if (next != null)
                    return next;
            }
            throw new TimeoutException("no matching value of " + propertyId);
        }

        private static NodePropertyTemplate Property(string name, EDataType type, ValueContainer value) =>
            new NodePropertyTemplate { Id = Guid.NewGuid(), DisplayName = name, PropertyDataType = type, ValueContainer = value };

        /// <summary>
        /// An object made from an object template with a task of the given block, its legs bound
        /// to the template's properties or given constants, saved through the tree.
        /// </summary>
        private Node AddObject(FbTemplate block, NodePropertyTemplate[] properties, params (string leg, object target)[] legs)
        {
            var folder = Await(_tree.RequestNodes(ENodeContent.Map, false, "$ObjectFolder")).GetNodes().Single();
            var template = TemplateUpdater.CreateNodeTemplate(_templates.GetObjectBaseTemplate());
            template.DisplayName = block.DisplayName;
            template.PropertyTemplates = properties;
            foreach (var p in properties)
                p.ParentId = template.Id;
            var task = TemplateUpdater.CreateTaskInstance(block, template.Id, _templates);
            task.DisplayName = block.DisplayName;
            foreach (var (leg, target) in legs)
            {
                var alias = task.Aliases.Single(a => a.NameInternal == leg);
                if (target is NodePropertyTemplate p)
                    alias.PropertyId = p.Id;
                else
                    alias.DefaultValue = target.ToString();
            }
            template.TaskTemplates = new[] { task };
            var node = TemplateUpdater.CreateNodes(template);
            node.Data.ParentId = folder.Id;
            node.Data.DisplayName = template.DisplayName;
            Save(node.Data);
            return node.Data;
        }

        /// <summary>Saves the nodes through the tree; the first is deleted, with its branch, when the test ends.</summary>
        private void Save(params Node[] nodes)
        {
            _saved.Add(nodes[0]);
            _tree.SendChangeRequest(nodes.Select(n => new NodeDomainOperation(DomainOperation.ParseAdd(n), n.Id)).ToArray(), Guid.Empty);
        }

        private Guid PropertyOf(Node node, string name) => node.Properties.Single(p => p.DisplayName == name).Id;

        [Fact]
        public void SumTaskOutputFollowsItsInputs()
        {
            NodePropertyTemplate a = Property("A", EDataType.Int32, ValueContainer.Create(2)),
                b = Property("B", EDataType.Int32, ValueContainer.Create(3)),
                sum = Property("Сумма", EDataType.Int32, ValueContainer.Create(0));
            var node = AddObject(TaskTemplateHelper.CreateFbTempalte(typeof(SumTask)), new[] { a, b, sum }, ("In01", a), ("In02", b), ("Summ", sum));
            var value = WriteUntil(PropertyOf(node, "Сумма"), v => v.ValueContainer.GetInt32() == 14,
                (PropertyOf(node, "A"), ValueContainer.Create(10)), (PropertyOf(node, "B"), ValueContainer.Create(4)));

            // the lowest quality of the inputs, the written ones (Good) and the eight left unbound
            Assert.Equal(Quality.GOOD, value.Quality);
        }

        [Fact]
        public void TaskOfAWrittenBlockIsCompiledFromItsTemplateAndRuns()
        {
            var block = new FbTemplate
            {
                // display names with quotes, which the compiled block's attributes must keep
                Id = Guid.NewGuid(), DisplayName = "Удвоение \"x2\"", SourceCode = "Out.Value = In.Value * 2 + Path.Value.Length; Out.Quality = In.Quality;", InnerBlocks = new FbTemplateInstance[0],
                Aliases = new[]
                {
                    new FbAliasTemplate { Id = Guid.NewGuid(), NameInternal = "In", DisplayName = "Вход \"A\"", IsInput = true, DataType = EDataType.Int32 },
                    // a default that a string literal of the compiled block must keep as it is (5 characters)
                    new FbAliasTemplate { Id = Guid.NewGuid(), NameInternal = "Path", DisplayName = "Путь", IsInput = true, DataType = EDataType.String, DefaultValue = "\"C:\\\"" },
                    new FbAliasTemplate { Id = Guid.NewGuid(), NameInternal = "Out", DisplayName = "Выход", DataType = EDataType.Int32 }
                }
            };
            NodePropertyTemplate input = Property("Вход", EDataType.Int32, ValueContainer.Create(0)),
                output = Property("Выход", EDataType.Int32, ValueContainer.Create(0));
            var node = AddObject(block, new[] { input, output }, ("In", input), ("Out", output));

            WriteUntil(PropertyOf(node, "Выход"), v => v.ValueContainer.GetInt32() == 47, (PropertyOf(node, "Вход"), ValueContainer.Create(21)));
        }

        [Fact]
        public void BoolAlarmTaskRaisesItsAlarmWhenTheWatchedValueTakesTheAlarmValue()
        {
            NodePropertyTemplate overheat = Property("Перегрев", EDataType.Boolean, ValueContainer.Create(false)),
                alarm = Property("Тревога", EDataType.Alarm, ValueContainer.CreateDefault(EDataType.Alarm));
            var node = AddObject(TaskTemplateHelper.CreateFbTempalte(typeof(BoolAlarmTask)), new[] { overheat, alarm },
                ("ControlProp", overheat), ("AlarmState", alarm), ("Alarm", alarm), ("Enable", true), ("AlarmValue", true), ("AlarmMessage", "Перегрев насоса"));

            var raised = WriteUntil(PropertyOf(node, "Тревога"), v => v.ValueContainer.GetAlarmSafe()?.IsActive == true,
                (PropertyOf(node, "Перегрев"), ValueContainer.Create(true)));

            Assert.Equal("Перегрев насоса", raised.ValueContainer.GetAlarm().Message);
        }

        [Fact]
        public void ChannelBringsTheDriversValueAndSendsTheWrittenValueToTheDriver()
        {
            var folder = Await(_tree.RequestNodes(ENodeContent.Map, false, "$ChannelFolder")).GetNodes().Single();
            var channel = TemplateUpdater.CreateNodes(_templates.GetChannelBaseTemplate()).Data;
            channel.DisplayName = "Канал";
            channel.ParentId = folder.Id;
            var driver = new FileDescription { Name = "DeviceDriver.dll", Content = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceDriver.dll")) };
            foreach (var (tag, value) in new[] { ("ChannelLogics", (ValueContainer)ValueContainer.Create(driver)), ("Enable", ValueContainer.Create(true)) })
            {
                var property = channel.Properties.Single(p => p.MatchTag(tag));
                property.Value = PropertyValue.Create(property.Id, value);
            }
            var sensor = new Node { Id = Guid.NewGuid(), DisplayName = "Датчик", ParentId = channel.Id };
            var temperature = new NodeProperty { Id = Guid.NewGuid(), NodeId = sensor.Id, DisplayName = "Температура", DataType = EDataType.Double };
            temperature.Value = PropertyValue.Create(temperature.Id, ValueContainer.Create(21.5));
            sensor.Properties = new List<NodeProperty> { temperature };
            var reader = _bus.CreateChannelClient("test");
            var read = new BlockingCollection<double>();
            reader.ValuesChanged += (s, e) => { foreach (var v in e.PropertyValues.Where(v => v.PropertyId == temperature.Id)) read.Add(v.ValueContainer.GetDouble()); };
            reader.SubscribeProperties(temperature.Id);

            Save(channel, sensor);

            // the driver reads its register, which starts with the value the tree gave it
            Assert.True(read.TryTake(out var first, Timeout), "the driver's value did not come");
            Assert.Equal(21.5, first);
            _data.SendPropertyChangedRequest(PropertyValue.Create(temperature.Id, ValueContainer.Create(30.0), quality: Quality.GOOD));
            double answer;
            do Assert.True(read.TryTake(out answer, Timeout), "the driver did not answer the write");
            while (answer != 30.0);
            reader.Dispose();
        }
    }
}
