// Stand-in for the Microsoft.AspNet.WebApi.Owin package (not served): hands OWIN requests to Web
// API's HttpServer (from the served Microsoft.AspNet.WebApi.Core) and gives controllers the OWIN
// context of their request. Only the members the project calls.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace System.Web.Http
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Every request that reaches this middleware is answered by Web API with the given
        /// configuration; the request's user (set by the authentication middleware before it)
        /// becomes the principal of the Web API request.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration), true);
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(async (context, next) =>
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri))
                {
                    request.Content = new StreamContent(context.Request.Body);
                    foreach (string name in context.Request.Headers)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                    request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = context;
                    request.SetRequestContext(new HttpRequestContext
                    {
                        Configuration = configuration,
                        Principal = context.Request.User,
                        Url = new UrlHelper(request),
                        VirtualPathRoot = "/",
                        IsLocal = context.Request.Uri.IsLoopback
                    });

                    using (var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                    {
                        context.Response.StatusCode = (int)response.StatusCode;
                        foreach (var header in response.Headers)
                            context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                        if (response.Content != null)
                        {
                            foreach (var header in response.Content.Headers)
                                context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                            await response.Content.CopyToAsync(context.Response.Body).ConfigureAwait(false);
                        }
                    }
                }
            }));
        }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        /// <summary>
        /// The OWIN context of a request that came through UseWebApi, else null.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            object context;
            return request.Properties.TryGetValue(OwinContextKey, out context) ? context as IOwinContext : null;
        }
    }
}
