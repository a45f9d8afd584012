// Stand-in for the Microsoft.Owin package (not served): sign-in and sign-out of a request, which
// the authentication middleware (the cookie stand-in) turns into cookies once the request is done.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        /// <summary>
        /// The user of the request, as the authentication middleware found it.
        /// </summary>
        ClaimsPrincipal User { get; }

        AuthenticationResponseGrant AuthenticationResponseGrant { get; }

        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; }

        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);

        /// <summary>
        /// Signs out of the given authentication types; none given means all of them.
        /// </summary>
        void SignOut(params string[] authenticationTypes);
    }

    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User => _context.Request.User as ClaimsPrincipal;

        public AuthenticationResponseGrant AuthenticationResponseGrant { get; private set; }

        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get; private set; }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties ?? new AuthenticationProperties());
            AuthenticationResponseRevoke = null;
        }

        public void SignOut(params string[] authenticationTypes)
        {
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes ?? new string[0]);
            AuthenticationResponseGrant = null;
        }
    }

    public class AuthenticationProperties
    {
        public bool IsPersistent { get; set; }

        public DateTimeOffset? IssuedUtc { get; set; }

        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties;
        }

        public ClaimsPrincipal Principal { get; }

        public ClaimsIdentity Identity => Principal.Identities.FirstOrDefault();

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
        {
            AuthenticationTypes = authenticationTypes;
        }

        public string[] AuthenticationTypes { get; }

        public bool Covers(string authenticationType)
        {
            return AuthenticationTypes.Length == 0 || AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal);
        }
    }
}
