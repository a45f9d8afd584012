using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Infrastructure.Common;
using MinoVel.Suppliers.Core;
using Xunit;

namespace MinoVel.Tests
{
    /// <summary>The waits of the tests that go through the buses and the started node.</summary>
    public static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public static T Await<T>(Task<T> task)
        {
            Assert.True(task.Wait(Timeout), "no answer through the bus");
            return task.Result;
        }

        public static bool Eventually(Func<bool> condition)
        {
            var until = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>The node's settings and start as the Manager gives them, on the local PostgreSQL.</summary>
    public static class TestNode
    {
        // Server and login without the database name, as setup/setup-db.sh reads it.
        public static readonly string Server = Environment.GetEnvironmentVariable("MINOVEL_PG")
            ?? "Host=127.0.0.1;Port=5432;Username=minovel;Password=minovel";

        /// <summary>The three connection strings of App.config and the server type.</summary>
        public static DynamicData Options() => new DynamicData
        {
            { "TreeConnectionString", new ConnectionStringSettings("Main", Server + ";Database=Main") },
            { "DataConnectionString", new ConnectionStringSettings("Arch", Server + ";Database=Arch") },
            { "EventLoggerConnectionString", new ConnectionStringSettings("Event", Server + ";Database=Event") },
            { "DatabaseServerType", "PostgreSQL" }
        };

        /// <summary>
        /// Starts the node on a pool thread, as the service host runs it, without the test's
        /// synchronization context (Mono flows it into Task.Run): nothing waits for the
        /// components' async start.
        /// </summary>
        public static void Start(SupplierCoreBase node, DynamicData options) =>
            Task.Run(() => { SynchronizationContext.SetSynchronizationContext(null); node.Start(options); }).Wait();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
