using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Value;
using MinoVel.Suppliers.Core;
using MinoVel.Templates;
using MinoVel.Templates.Fb;
using Unity;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The calculator (018) in the node as SupplierCoreBase starts it: a task of an object, made
    /// from its template with a native function block, computes its output property from the
    /// input properties written through the data bus.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public sealed class CalculatorTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly SupplierCoreBase _node = new SupplierCoreBase();
        private readonly IBusManager _bus;
        private readonly ITreeClient _tree;
        private readonly IDataClient _data;
        private readonly BlockingCollection<PropertyValue> _values = new BlockingCollection<PropertyValue>();
        private readonly NativeTemplates _templates = new NativeTemplates();

        public CalculatorTests()
        {
            var server = Environment.GetEnvironmentVariable("MINOVEL_PG") ?? "Host=127.0.0.1;Port=5432;Username=minovel;Password=minovel";
            Task.Run(() => _node.Start(new DynamicData
            {
                { "TreeConnectionString", new ConnectionStringSettings("Main", server + ";Database=Main") },
                { "DataConnectionString", new ConnectionStringSettings("Arch", server + ";Database=Arch") },
                { "EventLoggerConnectionString", new ConnectionStringSettings("Event", server + ";Database=Event") },
                { "DatabaseServerType", "PostgreSQL" },
                { "SupplierId", Guid.NewGuid().ToString() }
            })).Wait();
            var fa = new log4net.Appender.FileAppender { File = "/tmp/calc-test.log", Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception") }; fa.ActivateOptions(); ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4net.Core.Level.Debug; log4net.Config.BasicConfigurator.Configure(fa); //DEBUGLOG
            _bus = StartProbe.Container.Resolve<IBusManager>();
            _tree = _bus.CreateTreeClient("test");
            _data = _bus.CreateDataClient("test");
            _data.ValuesChanged += (s, e) => { foreach (var v in e.PropertyValues) _values.Add(v); };
            _data.SubscribeAll();
        }

        public void Dispose()
        {
            _tree.Dispose();
            _data.Dispose();
            _node.Dispose();
        }

        private static T Await<T>(Task<T> task)
        {
            Assert.True(task.Wait(Timeout), "no answer through the bus");
            return task.Result;
        }

        /// <summary>The next value of the property that the node sends on the data bus.</summary>
        private PropertyValue Next(Guid propertyId, Func<PropertyValue, bool> match)
        {
            var until = DateTime.UtcNow + Timeout; var seen = ""; //DEBUG
            while (_values.TryTake(out var value, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                seen += value.PropertyId + "=" + value.ValueContainer.GetString() + " " + value.Quality + "; "; //DEBUG
                if (value.PropertyId == propertyId && match(value))
                    return value;
            }
            throw new TimeoutException("no value of " + propertyId + " seen " + seen);
        }

        private void Write(Guid propertyId, ValueContainer value) =>
            _data.SendPropertyChangedRequest(PropertyValue.Create(propertyId, value, quality: Quality.GOOD));

        private static NodePropertyTemplate Property(string name, EDataType type, ValueContainer value) =>
            new NodePropertyTemplate { Id = Guid.NewGuid(), DisplayName = name, PropertyDataType = type, ValueContainer = value };

        /// <summary>
        /// An object made from an object template whose task is the given native block, its legs
        /// bound to the template's properties (or given constants); saved through the tree and
        /// awaited until the calculator has loaded its task.
        /// </summary>
        private Node AddObject(Type block, NodePropertyTemplate[] properties, params (string leg, object target)[] legs)
        {
            var folder = Await(_tree.RequestNodes(ENodeContent.Map, false, "$ObjectFolder")).GetNodes().Single();
            var template = TemplateUpdater.CreateNodeTemplate(_templates.GetObjectBaseTemplate());
            template.DisplayName = block.Name;
            template.PropertyTemplates = properties;
            foreach (var p in properties)
                p.ParentId = template.Id;
            var task = TemplateUpdater.CreateTaskInstance(TaskTemplateHelper.CreateFbTempalte(block), template.Id, _templates);
            task.DisplayName = block.Name;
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
            _tree.SendChangeRequest(node.GetCollectionData().Select(n => new NodeDomainOperation(DomainOperation.ParseAdd(n), n.Id)).ToArray(), Guid.Empty);
            return node.Data;
        }

        private Guid PropertyOf(Node node, string name) => node.Properties.Single(p => p.DisplayName == name).Id;

        [Fact]
        public void SumTaskOutputFollowsItsInputs()
        {
            NodePropertyTemplate a = Property("A", EDataType.Int32, ValueContainer.Create(2)),
                b = Property("B", EDataType.Int32, ValueContainer.Create(3)),
                sum = Property("Сумма", EDataType.Int32, ValueContainer.Create(0));
            var node = AddObject(typeof(SumTask), new[] { a, b, sum }, ("In01", a), ("In02", b), ("Summ", sum));
            Thread.Sleep(3000);
            Write(PropertyOf(node, "A"), ValueContainer.Create(10));
            Write(PropertyOf(node, "B"), ValueContainer.Create(4));

            var value = Next(PropertyOf(node, "Сумма"), v => v.ValueContainer.GetInt32() == 14);
            Assert.Equal(Quality.GOOD, value.Quality);
        }
    }
}
