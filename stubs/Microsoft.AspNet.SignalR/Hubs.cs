// Stand-in for the server side of the Microsoft.AspNet.SignalR package (not served): hubs, their
// client proxies, the hub pipeline's authorization and the host settings. Only the members the
// project calls; the transport is Infrastructure/HubDispatcher.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Configuration;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// A hub instance serves one call on one connection (connect, reconnect or disconnect) and is
    /// disposed after it; Clients.Caller stays usable later to send to that connection.
    /// </summary>
    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }

        public IHubCallerConnectionContext<dynamic> Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnReconnected()
        {
            return Task.CompletedTask;
        }

        /// <param name="stopCalled">true when the client closed the connection, false when it timed out</param>
        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Allows a connection when the user is authenticated; a subclass decides by overriding
    /// UserAuthorized.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class AuthorizeAttribute : Attribute
    {
        public bool AuthorizeHubConnection(IPrincipal user)
        {
            return UserAuthorized(user);
        }

        protected virtual bool UserAuthorized(IPrincipal user)
        {
            return user != null && user.Identity != null && user.Identity.IsAuthenticated;
        }
    }

    public static class GlobalHost
    {
        public static IConfigurationManager Configuration { get; } = new DefaultConfigurationManager();
    }

    public static class HubPipelineExtensions
    {
        /// <summary>
        /// Refuses hub connections of users that are not authenticated.
        /// </summary>
        public static void RequireAuthentication(this IHubPipeline pipeline)
        {
            pipeline.AddModule(new AuthorizeModule(new AuthorizeAttribute()));
        }
    }

    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }

        public IDependencyResolver Resolver { get; set; } = new DefaultDependencyResolver();
    }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
    }

    /// <summary>
    /// Holds its own hub pipeline and creates hubs through their public parameterless constructor.
    /// </summary>
    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly IHubPipeline _hubPipeline = new HubPipeline();

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(IHubPipeline) ? _hubPipeline : Activator.CreateInstance(serviceType);
        }
    }

    public static class DependencyResolverExtensions
    {
        public static T Resolve<T>(this IDependencyResolver resolver)
        {
            return (T)resolver.GetService(typeof(T));
        }
    }
}

namespace Microsoft.AspNet.SignalR.Configuration
{
    public interface IConfigurationManager
    {
        /// <summary>
        /// How long a connection may stay without a poll before it is dropped (6 seconds at least).
        /// </summary>
        TimeSpan DisconnectTimeout { get; set; }

        /// <summary>
        /// A third of DisconnectTimeout: an empty poll answers after this time.
        /// </summary>
        TimeSpan KeepAlive { get; }
    }

    internal class DefaultConfigurationManager : IConfigurationManager
    {
        private TimeSpan _disconnectTimeout = TimeSpan.FromSeconds(30);

        public TimeSpan DisconnectTimeout
        {
            get { return _disconnectTimeout; }
            set
            {
                if (value < TimeSpan.FromSeconds(6))
                    throw new ArgumentOutOfRangeException(nameof(value), "DisconnectTimeout must be at least 6 seconds");
                _disconnectTimeout = value;
            }
        }

        public TimeSpan KeepAlive => TimeSpan.FromTicks(_disconnectTimeout.Ticks / 3);
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, IPrincipal user)
        {
            ConnectionId = connectionId;
            User = user;
        }

        public string ConnectionId { get; }

        public IPrincipal User { get; }
    }

    public interface IHubCallerConnectionContext<out T>
    {
        /// <summary>
        /// The connection of the current call.
        /// </summary>
        T Caller { get; }
    }

    internal class HubCallerConnectionContext : IHubCallerConnectionContext<object>
    {
        public HubCallerConnectionContext(object caller)
        {
            Caller = caller;
        }

        public object Caller { get; }
    }

    /// <summary>
    /// A call of any method on the proxy (for instance proxy.addNotify(message)) is queued as a
    /// message for the client of the connection; the client gets it with its next poll.
    /// </summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly HubDispatcher _dispatcher;
        private readonly string _connectionId;
        private readonly string _hubName;

        public ClientProxy(HubDispatcher dispatcher, string connectionId, string hubName)
        {
            _dispatcher = dispatcher;
            _connectionId = connectionId;
            _hubName = hubName;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            _dispatcher.Send(_connectionId, new Dictionary<string, object> { { "H", _hubName }, { "M", binder.Name }, { "A", args } });
            result = Task.CompletedTask;
            return true;
        }
    }

    public interface IHubPipelineModule
    {
        bool AuthorizeConnect(Type hubType, IPrincipal user);
    }

    public interface IHubPipeline
    {
        IHubPipeline AddModule(IHubPipelineModule module);
    }

    internal class HubPipeline : IHubPipeline
    {
        internal readonly List<IHubPipelineModule> Modules = new List<IHubPipelineModule>();

        public IHubPipeline AddModule(IHubPipelineModule module)
        {
            Modules.Add(module);
            return this;
        }
    }

    /// <summary>
    /// Allows a connection to a hub only when the global authorizer allows the user.
    /// </summary>
    internal class AuthorizeModule : IHubPipelineModule
    {
        private readonly AuthorizeAttribute _globalAuthorizer;

        public AuthorizeModule(AuthorizeAttribute globalAuthorizer)
        {
            _globalAuthorizer = globalAuthorizer;
        }

        public bool AuthorizeConnect(Type hubType, IPrincipal user)
        {
            return _globalAuthorizer.AuthorizeHubConnection(user);
        }
    }
}
