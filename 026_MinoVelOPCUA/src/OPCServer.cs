/*
 * Hosts an OPC UA server built on the SDK's reverse-connect server base. The constructor only
 * stores its four dependencies. They are passed to the custom node manager when the SDK asks for
 * its master node manager, so they must be ready before the server starts. Start loads the XML
 * configuration, can wipe the certificate store, checks the instance certificate and validates the
 * configuration before it starts the base server; if any of these steps fails it throws and the
 * server does not start. The resource manager registers each status code's field name as English
 * text.
 */
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Cache;
using Opc.Ua;
using log4net;
using Opc.Ua.Configuration;
using System;
using System.IO;
using Opc.Ua.Server;
using System.Threading.Tasks;
using System.Reflection;

namespace MinoVel.OPCUA
{
    internal class OPCServer : ReverseConnectServer
    {
        private readonly IDataClient _dataClient;
        private readonly IDataClient _commandClient;
        private readonly ICache _cache;
        private readonly ILog _log;

        public OPCServer(IDataClient dataClient, IDataClient commandClient, ICache cache, ILog log)
        {
            _dataClient = dataClient;
            _commandClient = commandClient;
            _cache = cache;
            _log = log;
        }

        /// <summary>
        /// The SDK calls this during startup; it wraps the single custom node manager, which
        /// receives the stored clients, cache and log.
        /// </summary>
        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            var nodeManager = new MinovelNodeManager(server, configuration, _dataClient, _commandClient, _cache, _log);
            return new MasterNodeManager(server, configuration, null, nodeManager);
        }

        protected override ServerProperties LoadServerProperties()
        {
            return new ServerProperties
            {
                ManufacturerName = "НПП Авиатрон",
                ProductName = "Minovel OPCUA Server",
                ProductUri = "https://nordero-ufa.ru/minovel/",
                SoftwareVersion = Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Utils.GetAssemblyBuildNumber(),
                BuildDate = Utils.GetAssemblyTimestamp()
            };
        }

        protected override ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            var resourceManager = new ResourceManager(server, configuration);
            // Reads the public static fields of StatusCodes and skips any whose value is not a
            // uint. For example, the BadNotConnected field registers its own code with the text
            // "BadNotConnected".
            foreach (var field in typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.GetValue(typeof(StatusCodes)) is uint statusCode)
                {
                    resourceManager.Add(statusCode, "en-US", field.Name);
                }
            }
            return resourceManager;
        }

        public async Task Start(bool refreshCert = false)
        {
            var application = new ApplicationInstance
            {
                ApplicationName = "Minovel",
                ApplicationType = ApplicationType.Server,
            };
            var config = await application.LoadApplicationConfiguration("MinoVel.OPCUA.Config.xml", false).ConfigureAwait(false);
            // The store is deleted before the certificate check, so that check runs against an
            // emptied store. A missing path or folder also counts as failure here and stops
            // startup.
            if (refreshCert && !TryDeleteCerts(config.SecurityConfiguration.ApplicationCertificate.StorePath))
            {
                throw new Exception("Refresh certs error");
            }

            bool certOK = await application.CheckApplicationInstanceCertificate(false, CertificateFactory.DefaultKeySize, CertificateFactory.DefaultLifeTime).ConfigureAwait(false);
            if (!certOK)
            {

                throw new Exception("Application instance certificate invalid!");
            }

            await config.Validate(config.ApplicationType);

            Start(config);
        }

        private bool TryDeleteCerts(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Expands variables such as %LocalAppData% in the configured path; any exception from
            // the recursive delete becomes false, so the caller decides what to do.
            string storePath = Environment.ExpandEnvironmentVariables(path);
            if (!Directory.Exists(storePath))
            {
                return false;
            }

            try
            {
                Directory.Delete(storePath, true);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
