// Stand-in for the Microsoft.Owin.Security.Cookies package (not served): cookie authentication
// middleware. The cookie holds the signed-in identity's claims and its times, protected by the
// machine's data protection (ProtectedData, the current user's key), so it cannot be read or forged
// without that key. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Owin;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "Cookies";

        public AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.Active;

        /// <summary>
        /// Defaults to ".AspNet." and the authentication type.
        /// </summary>
        public string CookieName { get; set; }

        public bool CookieHttpOnly { get; set; } = true;

        public TimeSpan ExpireTimeSpan { get; set; } = TimeSpan.FromDays(14);

        /// <summary>
        /// A ticket past half its lifetime is issued again with a new expiry on the next request.
        /// </summary>
        public bool SlidingExpiration { get; set; } = true;
    }

    internal class CookieAuthenticationMiddleware
    {
        private readonly CookieAuthenticationOptions _options;
        private readonly byte[] _purpose;

        public CookieAuthenticationMiddleware(CookieAuthenticationOptions options)
        {
            _options = options;
            _options.CookieName = _options.CookieName ?? ".AspNet." + options.AuthenticationType;
            _purpose = Encoding.UTF8.GetBytes("Microsoft.Owin.Security.Cookies/" + options.AuthenticationType);
        }

        public async Task Invoke(IOwinContext context, Func<Task> next)
        {
            Ticket ticket = null;
            string cookie;
            if (context.Request.Cookies.TryGetValue(_options.CookieName, out cookie))
                ticket = Unprotect(cookie);
            if (ticket != null && _options.AuthenticationMode == AuthenticationMode.Active)
                context.Request.User = new ClaimsPrincipal(ticket.ToIdentity());

            await next().ConfigureAwait(false);

            var grant = context.Authentication.AuthenticationResponseGrant;
            var revoke = context.Authentication.AuthenticationResponseRevoke;
            var now = DateTimeOffset.UtcNow;
            if (grant != null && grant.Identity != null && grant.Identity.AuthenticationType == _options.AuthenticationType)
            {
                var expires = grant.Properties.ExpiresUtc ?? now.Add(_options.ExpireTimeSpan);
                AppendCookie(context, Ticket.Create(grant.Identity, now, expires, grant.Properties.IsPersistent));
            }
            else if (revoke != null && revoke.Covers(_options.AuthenticationType))
            {
                context.Response.Cookies.Add(_options.CookieName + "=; path=/; expires=Thu, 01 Jan 1970 00:00:00 GMT");
            }
            else if (ticket != null && _options.SlidingExpiration && now - ticket.IssuedUtc > ticket.ExpiresUtc - now)
            {
                AppendCookie(context, Ticket.Create(ticket.ToIdentity(), now, now.Add(_options.ExpireTimeSpan), ticket.IsPersistent));
            }
        }

        private void AppendCookie(IOwinContext context, Ticket ticket)
        {
            var value = _options.CookieName + "=" + Protect(ticket) + "; path=/";
            if (ticket.IsPersistent)
                value += "; expires=" + ticket.ExpiresUtc.UtcDateTime.ToString("R");
            if (_options.CookieHttpOnly)
                value += "; HttpOnly";
            context.Response.Cookies.Add(value);
        }

        private string Protect(Ticket ticket)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ticket)), _purpose, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Null for a cookie that is damaged, forged or expired.
        /// </summary>
        private Ticket Unprotect(string value)
        {
            try
            {
                var text = value.Replace('-', '+').Replace('_', '/');
                text += new string('=', (4 - text.Length % 4) % 4);
                var data = ProtectedData.Unprotect(Convert.FromBase64String(text), _purpose, DataProtectionScope.CurrentUser);
                var ticket = JsonConvert.DeserializeObject<Ticket>(Encoding.UTF8.GetString(data));
                return ticket != null && ticket.ExpiresUtc > DateTimeOffset.UtcNow ? ticket : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private class Ticket
        {
            public string AuthenticationType { get; set; }

            public List<string[]> Claims { get; set; }

            public DateTimeOffset IssuedUtc { get; set; }

            public DateTimeOffset ExpiresUtc { get; set; }

            public bool IsPersistent { get; set; }

            public static Ticket Create(ClaimsIdentity identity, DateTimeOffset issued, DateTimeOffset expires, bool persistent)
            {
                return new Ticket
                {
                    AuthenticationType = identity.AuthenticationType,
                    Claims = identity.Claims.Select(c => new[] { c.Type, c.Value }).ToList(),
                    IssuedUtc = issued,
                    ExpiresUtc = expires,
                    IsPersistent = persistent
                };
            }

            public ClaimsIdentity ToIdentity()
            {
                return new ClaimsIdentity(Claims.Select(c => new Claim(c[0], c[1])), AuthenticationType);
            }
        }
    }

    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            var middleware = new CookieAuthenticationMiddleware(options);
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(middleware.Invoke));
        }
    }
}
