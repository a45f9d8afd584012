/*
 * Connects the OPC UA server to the host's component lifecycle. Initialize creates the data and
 * command bus clients, and OnInitializeFinished resolves the cache and waits for its first update.
 * That update starts the server on a background task and removes the handler, so the server starts
 * only once. A failed start is retried once with refresh set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using MinoVel.Core.Bus;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Unity;

namespace MinoVel.OPCUA
{
    public class OpcUaSupplierComponent : ISupplierComponent
    {
        private readonly ILog _logger = LogManager.GetLogger("OpcUaServer");
        private IDataClient _dataClient;
        private IDataClient _commandClient;
        private ICache _cache;
        private OPCServer _server;

        /// <summary>
        /// Runs on a thread-pool task that no one awaits, so failures are reported only through the
        /// log.
        /// </summary>
        private async Task StartServer()
        {
            _server = new OPCServer(_dataClient, _commandClient, _cache, _logger);
            try
            {
                await InnerStart();
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while start OPC UA Server: {ex.Message}");
                // Retries at most once. A second failure is logged, and the server stays
                // unstarted.
                await StartWithRefresh();
            }
        }

        private async Task InnerStart(bool refresh = false)
        {
            await _server.Start(refresh);
            // A URL shared by several endpoints is logged only once.
            foreach (var endpoint in _server.GetEndpoints().Select(e => e.EndpointUrl).Distinct())
            {
                _logger.Info($"Available endpoint: {endpoint}");
            }
        }

        private async Task StartWithRefresh()
        {
            _logger.Info("Try refresh certs");
            try
            {
                await InnerStart(true);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while start OPC UA Server with refresh certs: {ex.Message}");
            }
        }

        public int? InitializePriority => 5;
        public string Name => "OpcUaServer";
        public void OnInitializeFinished(IUnityContainer container)
        {
            _cache = container.Resolve<ICache>();
            _cache.CacheUpdated += CacheInited;
        }

        /// <summary>
        /// Starts the server without waiting and unsubscribes, so later cache updates do not start
        /// it again.
        /// </summary>
        public void CacheInited(object sender, IEnumerable<INodeChange> changes)
        {
            Task.Run(StartServer);
            _cache.CacheUpdated -= CacheInited;
        }

        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            var bus = container.Resolve<IBusManager>();
            // Data messages are handled on the bus thread, while command messages are handled on a
            // separate thread.
            _dataClient = bus.CreateDataClient("OpcUaServer", ConnectorHandleMessageStrategy.BusThread);
            _commandClient = bus.CreateCommandClient("OpcUaServer", ConnectorHandleMessageStrategy.SeparateThread);
        }

        public void Dispose()
        {
            // _server is null here if the cache never raised an update.
            _cache.CacheUpdated -= CacheInited;
            _server?.Dispose();
            _dataClient.Dispose();
            _commandClient.Dispose();
        }
    }
}
