// Stand-in for the Microsoft.Owin.Security package (not served): the member the project names.
namespace Microsoft.Owin.Security
{
    /// <summary>
    /// Active: the middleware sets the request's user on every request. Passive: it leaves the
    /// request alone.
    /// </summary>
    public enum AuthenticationMode
    {
        Active = 0,
        Passive = 1
    }
}
