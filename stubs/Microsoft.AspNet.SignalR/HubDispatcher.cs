// Stand-in for the server side of the Microsoft.AspNet.SignalR package (not served): a small
// long-polling transport of its own for the hubs.
//   POST|GET /signalr/connect?connectionData=[{"name":"eventHub"}]  -> {"ConnectionId":"..."}
//     (refused with 401 when the hub pipeline does not authorize the user; runs OnConnected)
//   POST|GET /signalr/poll?connectionToken=<id>  -> {"M":[{"H":hub,"M":method,"A":[args]}...]}
//     (waits up to KeepAlive for messages; 400 for an unknown or dropped connection)
//   POST|GET /signalr/abort?connectionToken=<id>  -> runs OnDisconnected(true)
// A connection with no poll for DisconnectTimeout is dropped (OnDisconnected(false)).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public class HubDispatcher
    {
        private static readonly ILog Logger = LogManager.GetLogger("SignalR");
        private readonly HubConfiguration _configuration;
        private readonly Dictionary<string, Type> _hubs;
        private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
        private readonly Timer _watchdog;

        public HubDispatcher(HubConfiguration configuration)
        {
            _configuration = configuration;
            _hubs = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(GetHubTypes)
                .ToDictionary(t => t.GetCustomAttribute<HubNameAttribute>()?.HubName ?? t.Name, StringComparer.OrdinalIgnoreCase);
            _watchdog = new Timer(_ => DropSilentConnections(), null, 1000, 1000);
        }

        /// <summary>
        /// The concrete hubs of an assembly; types that cannot load (WPF ones under Mono) are skipped.
        /// </summary>
        private static IEnumerable<Type> GetHubTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            catch (Exception)
            {
                return Type.EmptyTypes;
            }
            return types.Where(t =>
            {
                try
                {
                    return t != null && typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract;
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
        }

        public async Task Invoke(IOwinContext context, Func<Task> next)
        {
            var path = context.Request.Path;
            if (!path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase))
            {
                await next().ConfigureAwait(false);
                return;
            }
            var user = context.Request.User;
            var query = context.Request.Query;
            Connection connection = null;
            var token = query["connectionToken"];
            if (token != null)
                _connections.TryGetValue(token, out connection);
            switch (path.Substring("/signalr/".Length).ToLowerInvariant())
            {
                case "connect":
                    var hubs = ParseHubs(query["connectionData"]);
                    if (hubs == null)
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    if (!hubs.All(h => Authorized(h.Value, user)))
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                    connection = new Connection(Guid.NewGuid().ToString(), user, hubs);
                    _connections[connection.Id] = connection;
                    await RunHubs(connection, hub => hub.OnConnected()).ConfigureAwait(false);
                    Write(context, new { ConnectionId = connection.Id });
                    return;
                case "poll":
                    if (connection == null || !SameUser(connection, user))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    if (!connection.Hubs.All(h => Authorized(h.Value, user)))
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                    Write(context, new { M = await connection.Poll(GlobalHost.Configuration.KeepAlive).ConfigureAwait(false) });
                    return;
                case "abort":
                    if (connection == null || !SameUser(connection, user))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    await Disconnect(connection, true).ConfigureAwait(false);
                    Write(context, new { });
                    return;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
        }

        /// <summary>
        /// Queues a message for the connection; a message for a dropped connection is lost.
        /// </summary>
        internal void Send(string connectionId, object message)
        {
            Connection connection;
            if (_connections.TryGetValue(connectionId, out connection))
                connection.Enqueue(message);
        }

        private Dictionary<string, Type> ParseHubs(string connectionData)
        {
            try
            {
                var result = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in JArray.Parse(connectionData ?? "[]"))
                {
                    Type hubType;
                    var name = (string)item["name"];
                    if (name == null || !_hubs.TryGetValue(name, out hubType))
                        return null;
                    result[name] = hubType;
                }
                return result.Count > 0 ? result : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private bool Authorized(Type hubType, IPrincipal user)
        {
            return ((HubPipeline)_configuration.Resolver.Resolve<IHubPipeline>()).Modules.All(m => m.AuthorizeConnect(hubType, user));
        }

        private static bool SameUser(Connection connection, IPrincipal user)
        {
            return connection.User?.Identity?.Name == user?.Identity?.Name;
        }

        private async Task RunHubs(Connection connection, Func<Hub, Task> call)
        {
            foreach (var hubInfo in connection.Hubs)
            {
                using (var hub = (Hub)_configuration.Resolver.GetService(hubInfo.Value))
                {
                    hub.Context = new HubCallerContext(connection.Id, connection.User);
                    hub.Clients = new HubCallerConnectionContext(new ClientProxy(this, connection.Id, hubInfo.Key));
                    var task = call(hub);
                    if (task != null)
                        await task.ConfigureAwait(false);
                }
            }
        }

        private async Task Disconnect(Connection connection, bool stopCalled)
        {
            Connection removed;
            if (!_connections.TryRemove(connection.Id, out removed))
                return;
            try
            {
                await RunHubs(connection, hub => hub.OnDisconnected(stopCalled)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("OnDisconnected failed", ex);
            }
        }

        private void DropSilentConnections()
        {
            var limit = DateTime.UtcNow - GlobalHost.Configuration.DisconnectTimeout;
            foreach (var connection in _connections.Values.Where(c => c.IsSilentSince(limit)).ToList())
                Disconnect(connection, false).Wait();
        }

        private static void Write(IOwinContext context, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.Headers["Content-Type"] = "application/json; charset=UTF-8";
            context.Response.Body.Write(bytes, 0, bytes.Length);
        }

        private class Connection
        {
            private readonly ConcurrentQueue<object> _messages = new ConcurrentQueue<object>();
            private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
            private int _polls;
            private DateTime _lastSeen = DateTime.UtcNow;

            public Connection(string id, IPrincipal user, Dictionary<string, Type> hubs)
            {
                Id = id;
                User = user;
                Hubs = hubs;
            }

            public string Id { get; }

            public IPrincipal User { get; }

            public Dictionary<string, Type> Hubs { get; }

            public void Enqueue(object message)
            {
                _messages.Enqueue(message);
                _signal.Release();
            }

            public async Task<List<object>> Poll(TimeSpan wait)
            {
                Interlocked.Increment(ref _polls);
                try
                {
                    var result = new List<object>();
                    if (await _signal.WaitAsync(wait).ConfigureAwait(false))
                    {
                        object message;
                        while (_messages.TryDequeue(out message))
                            result.Add(message);
                        // one release per message: the first was taken by WaitAsync
                        for (var i = 1; i < result.Count; i++)
                            _signal.Wait(0);
                    }
                    return result;
                }
                finally
                {
                    _lastSeen = DateTime.UtcNow;
                    Interlocked.Decrement(ref _polls);
                }
            }

            public bool IsSilentSince(DateTime limit)
            {
                return _polls == 0 && _lastSeen < limit;
            }
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    using Microsoft.AspNet.SignalR.Infrastructure;
    using global::Owin;

    public static class OwinExtensions
    {
        /// <summary>
        /// Serves the hubs of the loaded assemblies under /signalr.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            var dispatcher = new HubDispatcher(configuration);
            return app.Use(new Func<Microsoft.Owin.IOwinContext, Func<Task>, Task>(dispatcher.Invoke));
        }
    }
}
