// Stand-in for the Microsoft.Owin package (not served): the request context that the middleware
// of the other stand-ins and the project's controllers use. Only the members they call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        OwinRequest Request { get; }

        OwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }
    }

    /// <summary>
    /// One request and its response. The response is buffered: the server sends status, headers,
    /// cookies and body once the whole pipeline has run, so a middleware may still set headers
    /// after the inner ones wrote the body.
    /// </summary>
    public class OwinContext : IOwinContext
    {
        public OwinContext(OwinRequest request)
        {
            Request = request;
            Response = new OwinResponse();
            Authentication = new AuthenticationManager(this);
        }

        public OwinRequest Request { get; }

        public OwinResponse Response { get; }

        public IAuthenticationManager Authentication { get; }
    }

    public class OwinRequest
    {
        public string Method { get; set; }

        /// <summary>
        /// The full request address (scheme, host, path and query).
        /// </summary>
        public Uri Uri { get; set; }

        public string Path => Uri.AbsolutePath;

        public NameValueCollection Query => System.Web.HttpUtility.ParseQueryString(Uri.Query);

        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public Stream Body { get; set; } = Stream.Null;

        public string RemoteIpAddress { get; set; }

        /// <summary>
        /// Set by authentication middleware; null for an anonymous request.
        /// </summary>
        public IPrincipal User { get; set; }

        /// <summary>
        /// The cookies of the Cookie header by name (the first of equal names wins).
        /// </summary>
        public IDictionary<string, string> Cookies
        {
            get
            {
                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in (Headers["Cookie"] ?? "").Split(';'))
                {
                    var eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    var name = pair.Substring(0, eq).Trim();
                    if (!result.ContainsKey(name))
                        result[name] = Uri.UnescapeDataString(pair.Substring(eq + 1).Trim());
                }
                return result;
            }
        }
    }

    public class OwinResponse
    {
        public int StatusCode { get; set; } = 200;

        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set-Cookie values, each sent as its own header.
        /// </summary>
        public List<string> Cookies { get; } = new List<string>();

        public MemoryStream Body { get; } = new MemoryStream();
    }
}
