// Stand-in for the OPC UA stack's server (package Opc.Ua.Server, not served): the server base that
// MinoVel's OPC UA server (026) derives from, its properties and status texts. Start builds the
// address space through the node managers and opens the configured endpoint URLs in this process:
// there is no wire protocol, and the stand-in's Session connects to an open endpoint by its URL.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Server
{
    public class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    /// <summary>Texts of status codes by locale.</summary>
    public class ResourceManager
    {
        private readonly Dictionary<(uint, string), string> _texts = new Dictionary<(uint, string), string>();

        public ResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
        }

        public void Add(uint statusCode, string locale, string text)
        {
            _texts[(statusCode, locale)] = text;
        }

        public string Translate(uint statusCode, string locale) =>
            _texts.TryGetValue((statusCode, locale), out var text) ? text : null;
    }

    public class ReverseConnectServer : IDisposable
    {
        private static readonly Dictionary<string, ReverseConnectServer> OpenEndpoints =
            new Dictionary<string, ReverseConnectServer>(StringComparer.OrdinalIgnoreCase);

        private ApplicationConfiguration _configuration;
        private ServerInternal _server;

        public ServerProperties ServerProperties { get; private set; }

        internal ResourceManager ResourceManager { get; private set; }

        internal MasterNodeManager NodeManager => _server.NodeManager;

        /// <summary>Fails when one of the endpoint URLs is already open.</summary>
        public void Start(ApplicationConfiguration configuration)
        {
            lock (OpenEndpoints)
            {
                var used = configuration.ServerConfiguration.BaseAddresses.FirstOrDefault(OpenEndpoints.ContainsKey);
                if (used != null)
                    throw new ServiceResultException(StatusCodes.BadConfigurationError, "Endpoint already in use: " + used);

                _configuration = configuration;
                _server = new ServerInternal(configuration);
                ServerProperties = LoadServerProperties();
                ResourceManager = CreateResourceManager(_server, configuration);
                _server.NodeManager = CreateMasterNodeManager(_server, configuration);
                _server.NodeManager.Startup();
                foreach (var address in configuration.ServerConfiguration.BaseAddresses)
                    OpenEndpoints[address] = this;
            }
        }

        public List<EndpointDescription> GetEndpoints() =>
            _configuration.ServerConfiguration.BaseAddresses.Select(a => new EndpointDescription { EndpointUrl = a }).ToList();

        internal static ReverseConnectServer Find(string endpointUrl)
        {
            lock (OpenEndpoints)
                return OpenEndpoints.TryGetValue(endpointUrl, out var server) ? server : null;
        }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new MasterNodeManager(server, configuration, null);

        protected virtual ServerProperties LoadServerProperties() => new ServerProperties();

        protected virtual ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new ResourceManager(server, configuration);

        /// <summary>Closes the endpoints and disposes the node managers.</summary>
        public void Dispose()
        {
            lock (OpenEndpoints)
            {
                foreach (var address in OpenEndpoints.Where(p => p.Value == this).Select(p => p.Key).ToList())
                    OpenEndpoints.Remove(address);
            }
            _server?.NodeManager?.Dispose();
        }
    }
}
