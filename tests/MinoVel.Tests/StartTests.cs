using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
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
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SupplierStartsRegistratorsThenComponents()
        {
            var server = Environment.GetEnvironmentVariable("MINOVEL_PG") ?? "Host=127.0.0.1;Port=5432;Username=minovel;Password=minovel";
            var options = new DynamicData
            {
                { "TreeConnectionString", new ConnectionStringSettings("Main", server + ";Database=Main") },
                { "DataConnectionString", new ConnectionStringSettings("Arch", server + ";Database=Arch") },
                { "EventLoggerConnectionString", new ConnectionStringSettings("Event", server + ";Database=Event") },
                { "DatabaseServerType", "PostgreSQL" },
                // The Manager passes the root node of its tree (App.config); the web cache needs it.
                { "ManagerId", "6f1c2a9e-3b7d-4c55-9a1e-0d2f4b8c7a10" },
                { "SupplierId", Guid.NewGuid().ToString() },
                { "HttpPort", FreePort().ToString() }
            };

            using (var supplier = new SupplierCoreBase())
            {
                // On a pool thread, as the service host runs it, without the test's synchronization
                // context (Mono flows it into Task.Run): nothing waits for the components' async start.
                Task.Run(() => { System.Threading.SynchronizationContext.SetSynchronizationContext(null); supplier.Start(options); }).Wait();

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
