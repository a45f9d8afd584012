using System;
using System.Net;
using System.Web.Http;

namespace MinoVel.Service.Services
{
    /// <summary>
    /// A failed action: the client gets 500.
    /// </summary>
    public class HttpServerErrorException : Exception
    {
        public HttpServerErrorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A request without a user: the client gets 401.
    /// </summary>
    public class NotAuthorizedException : HttpResponseException
    {
        public NotAuthorizedException() : base(HttpStatusCode.Unauthorized)
        {
        }
    }
}
