/*
 * Hosts the OWIN web application and exposes this component's message-bus clients to the web
 * layer. Initialize reads the port and web folder and registers the instance as IWebService.
 * OnInitializeFinished then creates the bus clients and hands the identity store, cache and this
 * service to the static controllers, hub and authorization attributes. The server starts only when
 * the identity store raises Ready.
 */
using System;
using System.Diagnostics;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Services;
using Microsoft.Owin.Hosting;
using Unity;

using WIN32 = Beldeno.Tools.WIN32;

namespace MinoVel.Service.SupplierComponent
{
    public class WebServer : ISupplierComponent, IDisposable, IWebService
    {
        private readonly ILog _logger = LogManager.GetLogger("OwinServer");

        private bool _isInitialized;
        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            _currentPort = settings.GetInt("HttpPort") ?? 80;
            _webFolder = settings.GetString("WebFolder");
            container.RegisterInstance<IWebService>(this);
        }

        public void OnInitializeFinished(IUnityContainer container)
        {
            // All four bus clients are created under the same component name, "OwinServer".
            var bus = container.Resolve<IBusManager>();
            _treeClient = bus.CreateTreeClient(InternalName);
            _dataClient = bus.CreateDataClient(InternalName);
            _commandServer = bus.CreateCommandServer(InternalName);
            _eventClient = bus.CreateEventClient(InternalName);

            var service = container.Resolve<IWebService>();
            var cache = container.Resolve<IWebCache>();
            var store = container.Resolve<IIdentityStore>();
            // The static web-layer types are configured before subscribing to Ready, so they
            // already hold the store when the first request can arrive.
            BaseController.Initialize(store, cache, service, container.Resolve<INativeTemplateProvider>(), container.Resolve<ISecurityProvider>());
            TreeController.Initialize();
            EventHub.Initialize(store, cache, service);
            Core.Startup.Service = this;
            store.Ready += OnServerReady;
            Authorization.AuthorizeSignalRAttribute.IdentityStore = store;
            Authorization.AuthorizeWebApiAttribute.IdentityStore = store;

        }

        private void OnServerReady(object sender, EventArgs e)
        {
            TryStartServer();
        }

        public string Name
        {
            get { return InternalName; }
        }

        public int? InitializePriority
        {
            get { return null; }
        }

        private const string InternalName = "OwinServer";
        private int _currentPort = -1;
        private IDisposable _owinServer;
        /// <summary>
        /// Starts the host at most once. It returns early when no port was read or a start already
        /// succeeded.
        /// </summary>
        private void TryStartServer()
        {
            if (_currentPort < 0 || _isInitialized) return;

            var url = "http://*:" + _currentPort;

            // Any previous host is disposed before a new start. A failure here is only logged and
            // does not stop the start.
            if (_owinServer != null)
            {
                try
                {
                    _owinServer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error("Ошибка при перезапуске веб-сервиса", ex);
                }
            }

            try
            {
                // Core.Startup builds the pipeline and can reach this instance through
                // Startup.Service, which was set in OnInitializeFinished.
                _owinServer = WebApp.Start<Core.Startup>(url);
                _logger.InfoFormat("Ran at {0}", url);
                // The flag is set only after a successful start, so a failed start leaves the next
                // Ready event free to retry.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка при старте веб-сервиса", ex);
                return;
            }

            string errorMessage;
            if (Debugger.IsAttached && WIN32.ShellExecuteAsDesktopUser(out errorMessage, null, url.Replace("*", "localhost"), null) == null)
            {
                _logger.Warn("Не удалось запустить страницу браузера: " + (errorMessage ?? "неизвестная ошибка"));
            }
        }


        /// <summary>
        /// Disposes the host if it was started, then the four bus clients created in
        /// OnInitializeFinished.
        /// </summary>
        public void Dispose()
        {
            if (_owinServer != null) _owinServer.Dispose();
            _treeClient.Dispose();
            _dataClient.Dispose();
            _commandServer.Dispose();
            _eventClient.Dispose();
        }

        private string _webFolder;
        private ITreeClient _treeClient;
        private IDataClient _dataClient;
        private IDataServer _commandServer;
        private IEventClient _eventClient;

        public string WebFolder
        {
            get { return _webFolder; }
        }

        public ITreeClient TreeClient
        {
            get { return _treeClient; }
        }

        public IDataClient DataClient
        {
            get
            {
                return _dataClient;
            }
        }

        public IDataServer CommandServer
        {
            get { return _commandServer; }
        }

        public IEventClient EventClient
        {
            get
            {
                return _eventClient;
            }
        }
    }
}
