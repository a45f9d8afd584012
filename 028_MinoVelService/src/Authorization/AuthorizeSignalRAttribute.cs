/*
 * Authorizes SignalR hub methods through the static IdentityStore, which must be assigned before
 * the first call; each check passes the fixed label "SignalR" as the request.
 */
using MinoVel.Service.Interfaces;
using System;
using System.Security.Principal;

namespace MinoVel.Service.Authorization
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class AuthorizeSignalRAttribute : Microsoft.AspNet.SignalR.AuthorizeAttribute
    {
        public static IIdentityStore IdentityStore { get; set; }

        protected override bool UserAuthorized(IPrincipal user)
        {
            return IdentityStore.CheckAuthentication(user, "SignalR");
        }
    }
}
