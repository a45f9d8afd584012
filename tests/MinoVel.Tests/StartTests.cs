using System;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Suppliers.Core;
using Unity;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>
    /// The node's start as ManagerService runs it: SupplierCoreBase finds the registrators and
    /// components in the base folder and starts them against the local PostgreSQL.
    /// </summary>
    [Collection(nameof(ArchiveTests))]
    public class StartTests
    {
        [Fact]
        public void SupplierStartsRegistratorsThenComponents()
        {
            var options = TestNode.Options();
            // The Manager passes the root node of its tree (App.config); the web cache needs it.
            options.Add("ManagerId", "6f1c2a9e-3b7d-4c55-9a1e-0d2f4b8c7a10");
            options.Add("SupplierId", Guid.NewGuid().ToString());
            options.Add("HttpPort", TestNode.FreePort().ToString());

            using (var supplier = new SupplierCoreBase())
            {
                TestNode.Start(supplier, options);

                Assert.True(StartProbe.Finished);
                var container = StartProbe.Container;
                Assert.NotNull(container.Resolve<IBusManager>().CreateTreeClient("probe"));
                Assert.NotNull(container.Resolve<IRepositoryManager<ITreeRepository>>().GetRepository());
            }
            Assert.True(StartProbe.Disposed);
        }
    }

    /// <summary>
    /// A component of the test assembly, found and started like the node's own.
    /// </summary>
    public class StartProbe : ISupplierComponent
    {
        public static IUnityContainer Container;
        public static bool Finished;
        public static bool Disposed;

        public int? InitializePriority => null;
        public string Name => "StartProbe";

        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            Container = container;
        }

        public void OnInitializeFinished(IUnityContainer container)
        {
            Finished = container == Container;
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}
