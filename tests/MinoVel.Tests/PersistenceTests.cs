using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using Npgsql;
using Unity;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The repositories on the local PostgreSQL prepared by setup/setup-db.sh, through the managers
    /// that TreeRegister registers.
    /// </summary>
    public class PersistenceTests
    {
        private static readonly DateTime T0 = new DateTime(2021, 3, 4, 5, 6, 7, 123, DateTimeKind.Utc);

        private static IUnityContainer Register()
        {
            var options = TestNode.Options();
            var container = new UnityContainer();
            new TreeRegister().Register(options, container);
            return container;
        }

        private static T Repository<T>() => Register().Resolve<IRepositoryManager<T>>().GetRepository();

        private static Node NewNode(string name, Node parent = null, params string[] tags)
        {
            var node = new Node { Id = Guid.NewGuid(), DisplayName = name, ParentId = parent?.Id };
            node.Tags = tags.Select(t => new Tag { Id = Guid.NewGuid(), Name = t, SourceId = node.Id }).ToList();
            return node;
        }

        /// <summary>
        /// As the object tree saves: every entity of the nodes, one batch per type, in one
        /// transaction.
        /// </summary>
        private static void Save(ITreeRepository repo, params Node[] nodes)
        {
            using (var tx = repo.BeginTransaction())
            {
                var ops = nodes.SelectMany(n => DomainOperation.ParseAdd(n).Select(o => Tuple.Create(n.Id, o)));
                foreach (var batch in ops.GroupBy(o => o.Item2.DomainEntity.GetType()))
                {
                    repo.DoEntityOperations(batch.Key, batch.ToList(), tx);
                }
                tx.Commit();
            }
        }

        /// <summary>Ends the connection's session on the server, as a lost connection.</summary>
        private static void Cut(IDbConnection connection)
        {
            using (var admin = new NpgsqlConnection(TestNode.Server + ";Database=Main"))
                admin.Execute("SELECT pg_terminate_backend(@Pid, 10000)", new { Pid = ((NpgsqlConnection)connection).ProcessID });
        }

        private static Dictionary<Guid, Node> Load(ITreeRepository repo, params Node[] nodes) =>
            repo.LoadNodes(ENodeContent.FullNode, nodes.Select(n => n.Id).ToList()).ToDictionary(n => n.Id);

        [Fact]
        public void NodeWithPropertiesAndTagsIsSavedAndLoadedBack()
        {
            var zone = "Zone" + Guid.NewGuid();
            var node = NewNode("Насос", null, "$Pump", zone);
            var prop = new NodeProperty { Id = Guid.NewGuid(), NodeId = node.Id, DisplayName = "Давление", DataType = EDataType.Double, IsArchive = true };
            prop.Tags = new List<Tag> { new Tag { Id = Guid.NewGuid(), Name = "$Pressure", SourceId = prop.Id } };
            node.Properties = new List<NodeProperty> { prop };

            using (var repo = Repository<ITreeRepository>())
            {
                Save(repo, node);

                var back = Load(repo, node)[node.Id];
                Assert.Equal("Насос", back.DisplayName);
                Assert.Equal(new[] { "$Pump", zone }, back.Tags.Select(t => t.Name).OrderBy(n => n));
                var backProp = Assert.Single(back.Properties);
                Assert.Equal("Давление", backProp.DisplayName);
                Assert.Equal(EDataType.Double, backProp.DataType);
                Assert.True(backProp.IsArchive);
                Assert.Equal("$Pressure", Assert.Single(backProp.Tags).Name);
                Assert.Null(backProp.Value);
                Assert.Equal(node.Id, Assert.Single(repo.LoadNodeByTags(new NodeByTags(false, ENodeContent.Map, zone, "$Pump"))).Id);
            }
        }

        [Fact]
        public void MovedBranchTakesItsNewPath()
        {
            var a = NewNode("A");
            var b = NewNode("B", a);
            var c = NewNode("C", b);
            var d = NewNode("D");
            using (var repo = Repository<ITreeRepository>())
            {
                // children first: their paths are rebuilt once the parents are stored
                Save(repo, c, b, a, d);
                var saved = Load(repo, a, b, c, d);
                var pathA = saved[a.Id].HierarchyPath;
                Assert.Matches(@"^\d+/$", pathA);
                Assert.StartsWith(pathA, saved[b.Id].HierarchyPath);
                Assert.StartsWith(saved[b.Id].HierarchyPath, saved[c.Id].HierarchyPath);
                Assert.Equal(3, saved[c.Id].HierarchyPath.Count(ch => ch == '/'));

                // as the object tree moves a node: the branch, the node itself, then the paths below
                using (var tx = repo.BeginTransaction())
                {
                    var branch = repo.LoadBrancesByRoots(ENodeContent.Map, new[] { b.Id }, tx).ToList();
                    Assert.Equal(new[] { b.Id, c.Id }.OrderBy(i => i), branch.Select(n => n.Id).OrderBy(i => i));
                    b.ParentId = d.Id;
                    repo.DoEntityOperations(typeof(Node), new[] { Tuple.Create(b.Id, DomainOperation.CreateForEdit(b)) }, tx);
                    repo.UpdateNodePathForRoots(new[] { b.Id }, branch, tx);
                    tx.Commit();
                }

                var moved = Load(repo, b, c, d);
                Assert.Equal(moved[d.Id].HierarchyPath + saved[b.Id].HierarchyPath.Substring(pathA.Length), moved[b.Id].HierarchyPath);
                Assert.Equal(moved[b.Id].HierarchyPath + saved[c.Id].HierarchyPath.Substring(saved[b.Id].HierarchyPath.Length), moved[c.Id].HierarchyPath);
                Assert.Equal(new[] { b.Id, c.Id, d.Id }.OrderBy(i => i), repo.LoadBranch(ENodeContent.Map, moved[d.Id].HierarchyPath).Select(n => n.Id).OrderBy(i => i));
            }
        }

        [Fact]
        public void DeletedBranchLeavesNothingBehind()
        {
            var tag = "gone" + Guid.NewGuid();
            var a = NewNode("A", null, tag);
            var b = NewNode("B", a);
            var prop = new NodeProperty { Id = Guid.NewGuid(), NodeId = b.Id, DisplayName = "P", DataType = EDataType.Int32 };
            b.Properties = new List<NodeProperty> { prop };
            var other = NewNode("Other");
            using (var repo = Repository<ITreeRepository>())
            {
                Save(repo, a, b, other);
                repo.SaveValues(new[] { PropertyValue.Create(prop.Id, ValueContainer.Create(5), T0) });

                // as the object tree deletes a node: the whole branch it roots
                using (var tx = repo.BeginTransaction())
                {
                    var branch = repo.LoadBrancesByRoots(ENodeContent.Map, new[] { a.Id }, tx);
                    repo.DoEntityOperations(typeof(Node), branch.Select(n => Tuple.Create(n.Id, DomainOperation.CreateForDelete(n))).ToList(), tx);
                    tx.Commit();
                }

                Assert.Equal(new[] { other.Id }, Load(repo, a, b, other).Keys);

                // nothing of the deleted node is left to block storing it again
                Save(repo, a);
                Assert.Equal(tag, Load(repo, a)[a.Id].Tags.Single().Name);
            }
        }

        [Fact]
        public void CurrentValueIsSavedAndReadWithItsTime()
        {
            var node = NewNode("N");
            var prop = new NodeProperty { Id = Guid.NewGuid(), NodeId = node.Id, DisplayName = "P", DataType = EDataType.Double };
            node.Properties = new List<NodeProperty> { prop };
            using (var repo = Repository<ITreeRepository>())
            {
                Save(repo, node);
                repo.SaveValues(new[] { PropertyValue.Create(prop.Id, ValueContainer.Create(1.5), T0) });
                // a later value replaces it; one for a property that is not stored is dropped
                repo.SaveValues(new[]
                {
                    PropertyValue.Create(prop.Id, ValueContainer.Create(2.5), T0.AddMinutes(1), Quality.BAD_COMM_FAILURE, T0.AddMinutes(2)),
                    PropertyValue.Create(Guid.NewGuid(), ValueContainer.Create(9.0), T0)
                });

                var value = Load(repo, node)[node.Id].Properties.Single().Value;
                Assert.Equal(2.5, value.ValueContainer.GetDouble());
                Assert.Equal(Quality.BAD_COMM_FAILURE, value.Quality);
                Assert.Equal(T0.AddMinutes(1), value.CreationTime);
                Assert.Equal(DateTimeKind.Utc, value.CreationTime.Kind);
                Assert.Equal(T0.AddMinutes(2), value.UpdateTime);

                // a lost connection fails the upsert, so the caller does not take the value as saved
                Cut(((TreeRepositoryPostgreSql)repo).Connection);
                Assert.ThrowsAny<Exception>(() => repo.SaveValues(new[] { PropertyValue.Create(prop.Id, ValueContainer.Create(3.5), T0) }));
            }
        }

        [Fact]
        public void ArchiveIsCopiedAndReadForAPeriod()
        {
            var p = Guid.NewGuid();
            var values = new[] { 4.0, -1.0, 7.5, 2.0 }
                .Select((v, i) => PropertyValue.Create(p, ValueContainer.Create(v), T0.AddSeconds(i), Quality.GOOD, T0.AddSeconds(i)))
                .ToList();
            using (var repo = Repository<IArchiveRepository>())
            {
                var before = repo.GetArchiveCount();
                // a row repeated in the batch is skipped and the other rows are kept
                using (var tx = repo.BeginTransaction())
                {
                    repo.SaveArchiveValues(values.Take(3).Concat(values.Skip(1)).ToList(), tx);
                    tx.Commit();
                }

                Assert.Equal(before + 4, repo.GetArchiveCount());
                var data = repo.GetData(new[] { p }, T0.AddSeconds(1), T0.AddSeconds(2)).OrderBy(v => v.CreationTime).ToList();
                Assert.Equal(new[] { -1.0, 7.5 }, data.Select(v => v.ValueContainer.GetDouble()));
                Assert.Equal(new[] { T0.AddSeconds(1), T0.AddSeconds(2) }, data.Select(v => v.CreationTime));
                Assert.All(data, v => Assert.Equal(DateTimeKind.Utc, v.CreationTime.Kind));

                var first = Assert.Single(repo.GetOneForPeriod(new[] { p }, T0.AddSeconds(1), null, ERecordPosition.First));
                Assert.Equal(T0.AddSeconds(1), first.CreationTime);
                var last = Assert.Single(repo.GetOneForPeriod(new[] { p }, null, T0.AddSeconds(2), ERecordPosition.Last));
                Assert.Equal(7.5, last.ValueContainer.GetDouble());

                var min = Assert.Single(repo.GetMin(new[] { p }, T0, T0.AddSeconds(3)));
                Assert.Equal(-1.0, min.ValueContainer.GetDouble());
                Assert.Equal(T0.AddSeconds(1), min.CreationTime);
                var max = Assert.Single(repo.GetMax(new[] { p }, T0, T0.AddSeconds(3)));
                Assert.Equal(7.5, max.ValueContainer.GetDouble());
                Assert.Equal(T0.AddSeconds(2), max.CreationTime);
                Assert.Equal(4.0, Assert.Single(repo.GetMax(new[] { p }, T0, T0.AddSeconds(1))).ValueContainer.GetDouble());

                Assert.Equal(4, repo.DropArchivesById(new[] { p }));
                Assert.Empty(repo.GetData(new[] { p }, T0, T0.AddSeconds(3)));

                // a lost connection fails the copy, so the caller does not take the batch as saved
                Cut(((ArchiveRepositoryPostgreSql)repo).Connection);
                Assert.ThrowsAny<Exception>(() => repo.SaveArchiveValues(values));
            }
        }

        [Fact]
        public void EventsAreSavedAndReadByNodeAndPeriod()
        {
            var node = Guid.NewGuid();
            var prop = Guid.NewGuid();
            var changed = new EventDesc(Guid.NewGuid(), T0, EEventLogType.PropertyValueChanged, node, prop, ValueContainer.Create(1), ValueContainer.Create(2), "уставка");
            var events = new[]
            {
                changed,
                new EventDesc(null, T0.AddMinutes(1), EEventLogType.NodeEdited, node, null, null, null, null),
                new EventDesc(null, T0.AddMinutes(2), EEventLogType.NodeEdited, node, null, null, null, null),
                new EventDesc(null, T0, EEventLogType.NodeCreated, Guid.NewGuid(), null, null, null, null),
                // repeats the first event's node and time: skipped, the rest are kept
                new EventDesc(null, T0, EEventLogType.NodeDeleted, node, null, null, null, null)
            };
            using (var repo = Repository<IEventLogRepository>())
            {
                repo.SaveEvents(events);

                var back = repo.GetEvents(new[] { node }, T0, T0.AddMinutes(1)).OrderBy(e => e.CreationTime).ToList();
                Assert.Equal(2, back.Count);
                Assert.Equal(new[] { T0, T0.AddMinutes(1) }, back.Select(e => e.CreationTime));
                Assert.Equal(DateTimeKind.Utc, back[0].CreationTime.Kind);
                Assert.Equal(EEventLogType.PropertyValueChanged, back[0].EventType);
                Assert.Equal(changed.UserId, back[0].UserId);
                Assert.Equal(prop, back[0].PropertyId);
                Assert.Equal(1, back[0].OldValue.GetObject());
                Assert.Equal(2, back[0].NewValue.GetObject());
                Assert.Equal("уставка", back[0].Description);
                Assert.Null(back[1].NewValue);
                Assert.Equal(3, repo.GetEvents(new[] { node }, T0, T0.AddHours(1)).Count());
            }
        }

        [Fact]
        public void UnreachableServerFailsRegistration()
        {
            var container = new UnityContainer();
            var options = new DynamicData
            {
                { "TreeConnectionString", "Host=127.0.0.1;Port=1;Username=minovel;Password=minovel;Database=Main;Timeout=3" },
                { "DatabaseServerType", "PostgreSQL" }
            };
            Assert.ThrowsAny<Exception>(() => new TreeRegister().Register(options, container));
            Assert.False(container.IsRegistered<IRepositoryManager<ITreeRepository>>());
        }
    }
}
