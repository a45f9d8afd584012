// Stand-in for the Microsoft.Owin.Hosting and Microsoft.Owin.Host.HttpListener packages (not
// served): WebApp.Start runs an OWIN start-up class over System.Net.HttpListener. Only the members
// the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Builds the application through TStartup's Configuration(IAppBuilder) and serves it at the
        /// url (for instance "http://*:8080", any host name on port 8080). Disposing the result stops
        /// the server.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            var configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            if (configuration == null)
                throw new EntryPointNotFoundException("No Configuration(IAppBuilder) method in " + typeof(TStartup).FullName);
            try
            {
                configuration.Invoke(startup, new object[] { app });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            return new HttpListenerServer(url, app.Build());
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var handler = middleware as Func<IOwinContext, Func<Task>, Task>;
            if (handler == null)
                throw new NotSupportedException("Middleware must be a Func<IOwinContext, Func<Task>, Task>");
            _middleware.Add(handler);
            return this;
        }

        /// <summary>
        /// Chains the middleware in the order added; past the last one the answer is 404.
        /// </summary>
        public Func<IOwinContext, Task> Build()
        {
            Func<IOwinContext, Task> app = ctx =>
            {
                ctx.Response.StatusCode = 404;
                return Task.CompletedTask;
            };
            foreach (var middleware in Enumerable.Reverse(_middleware))
            {
                var next = app;
                app = ctx => middleware(ctx, () => next(ctx));
            }
            return app;
        }
    }

    internal class HttpListenerServer : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger("OwinHost");
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<IOwinContext, Task> _app;

        public HttpListenerServer(string url, Func<IOwinContext, Task> app)
        {
            _app = app;
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "OwinHttpListener" }.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Accept failed", ex);
                    continue;
                }
                Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = new OwinRequest
                {
                    Method = context.Request.HttpMethod,
                    Uri = context.Request.Url,
                    Body = context.Request.InputStream,
                    RemoteIpAddress = context.Request.RemoteEndPoint?.Address.ToString()
                };
                request.Headers.Add(context.Request.Headers);
                var owin = new OwinContext(request);

                await _app(owin).ConfigureAwait(false);

                response.StatusCode = owin.Response.StatusCode;
                foreach (string name in owin.Response.Headers)
                {
                    var value = owin.Response.Headers[name];
                    if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = value;
                    else if (!string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        response.Headers[name] = value;
                }
                foreach (var cookie in owin.Response.Cookies)
                    response.Headers.Add(HttpResponseHeader.SetCookie, cookie);
                response.ContentLength64 = owin.Response.Body.Length;
                owin.Response.Body.Position = 0;
                await owin.Response.Body.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("Request failed: " + context.Request.Url, ex);
                try
                {
                    response.StatusCode = 500;
                }
                catch (Exception)
                {
                    // headers already sent
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // client gone
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
