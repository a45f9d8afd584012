/*
 * Authorizes Web API actions through the static IdentityStore and, when the caller fails the
 * check, tries to let them in with a guest session instead.
 */
using MinoVel.Service.Interfaces;
using MinoVel.Service.Services;
using System;
using System.Net.Http;
using System.Web.Http.Controllers;

namespace MinoVel.Service.Authorization
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class AuthorizeWebApiAttribute : System.Web.Http.AuthorizeAttribute
    {
        public static IIdentityStore IdentityStore { get; set; }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // The request label is the HTTP method, a colon and the full request URI, for example
            // "GET:" followed by the URI; a null method or URI becomes an empty string in the
            // label.
            var authorized = IdentityStore.CheckAuthentication(actionContext.RequestContext.Principal,
                actionContext.Request.Method?.ToString() + ":" + actionContext.Request.RequestUri?.ToString());
            if (!authorized)
            {
                // A successful guest session is written to a cookie and grants access; any other
                // result signs out the "Cookies" scheme and the request is denied.
                var guestSession = IdentityStore.TryOpenGuestSession();
                if (guestSession.ResultType == EAuthenticationResultType.Success)
                {
                    AuthController.CreateCookie(guestSession, actionContext.Request.GetOwinContext());
                    authorized = true;
                }
                else
                {
                    actionContext.Request.GetOwinContext().Authentication.SignOut("Cookies");
                }
            }
            return authorized;
        }
    }
}
