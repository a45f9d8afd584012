// Stand-in for the Owin package (not served): the application builder that the OWIN start-up
// classes configure. Only what the project's start-up and the other stand-ins call.
using System.Collections.Generic;

namespace Owin
{
    /// <summary>
    /// Collects the middleware of an application in the order it is added. A middleware is a
    /// Func&lt;IOwinContext, Func&lt;Task&gt;, Task&gt;: it gets the request context and the rest of
    /// the pipeline, which it may call or not.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);
    }
}
