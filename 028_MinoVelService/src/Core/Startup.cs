/*
 * Configures the OWIN pipeline: cookie sign-in first, then SignalR hubs that require an
 * authenticated user, then Web API routes. Most routes serve a fixed HTML page through the Files
 * controller's GetFile action. Web API tries routes in the order they are added, so specific
 * templates come before the general ones, and the final catch-all serves any remaining path as a
 * file.
 */
using System;
using System.Web.Http;
using log4net;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Security.Cookies;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Services;

namespace MinoVel.Service.Core
{
    public class Startup
    {
        public static IWebService Service { get; set; }

        [System.Diagnostics.DebuggerNonUserCode]
        public void Configuration(Owin.IAppBuilder app)
        {
            // Active mode makes the middleware read the cookie on every request, and sliding
            // expiration renews the 365-day lifetime as the cookie keeps being used.
            var cookieOptions = new CookieAuthenticationOptions
            {
                AuthenticationType = "Cookies",
                CookieHttpOnly = true,
                ExpireTimeSpan = TimeSpan.FromDays(365),
                SlidingExpiration = true,
                AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Active
            };
            app.UseCookieAuthentication(cookieOptions);

            var resolver = new Microsoft.AspNet.SignalR.DefaultDependencyResolver();
            // Adds an authorization module to this resolver's hub pipeline, so hub connections
            // without an authenticated user are refused; the same resolver is passed to MapSignalR
            // below.
            resolver.Resolve<IHubPipeline>().RequireAuthentication();

            GlobalHost.Configuration.DisconnectTimeout = new TimeSpan(0, 0, 10);
            app.MapSignalR(new HubConfiguration
            {
                EnableDetailedErrors = false,
                Resolver = resolver
            });

            var config = new HttpConfiguration();

            config.Routes.MapHttpRoute("Auth Server", "auth/{action}", new { controller = "Auth" });

            // Only this exact path reaches the obsolete action, with OldClient defaulted to true.
            config.Routes.MapHttpRoute("obsolete tree", "data/GetObjectTree", new { controller = "Tree", action = "GetObjectTreeObsolete", args = new SubscribeTreeArgs { OldClient = true } });

            // The {*nomatter} catch-all lets any deeper path, such as editNode/5/x, return the
            // same page.
            config.Routes.MapHttpRoute("Edit", "editNode/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/edit/index.html" });
            config.Routes.MapHttpRoute("Create", "createNode/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/edit/index.html" });
            config.Routes.MapHttpRoute("EditPres", "editPres/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/editpres/index.html" });
            config.Routes.MapHttpRoute("CreatePres", "createPres/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/editpres/index.html" });
            config.Routes.MapHttpRoute("EditTask", "editTask/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/editTask/index.html" });
            config.Routes.MapHttpRoute("CreateTask", "createTask/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/editTask/index.html" });

            config.Routes.MapHttpRoute("dpn", "dpn/{*nomatter}", new { controller = "Files", action = "GetFile", filePath = "main/dpn/app/index.html" });

            // The empty template matches only the site root.
            config.Routes.MapHttpRoute("Main", "", new { controller = "Files", action = "GetFile", filePath = "main/home/index.html" });
            config.Routes.MapHttpRoute("Other", "redactor/", new { controller = "Files", action = "GetFile", filePath = "main/common/redactor/dist/index.html" });

            // Any two-segment path not matched above, such as Files/GetFile, goes to that
            // controller and action.
            config.Routes.MapHttpRoute("owin.webapi2 rpc style", "{controller}/{action}", null, null);

            config.Routes.MapHttpRoute("Admin", "admin", new { controller = "Files", action = "GetFile", filePath = "admin.html" });

            // Registered last, so it only sees paths no earlier route took; the whole path, e.g.
            // css/site.css, becomes filePath.
            config.Routes.MapHttpRoute("Web Server", "{*filePath}", new { controller = "Files", action = "GetFile" });

            app.UseWebApi(config);

        }
    }
}
