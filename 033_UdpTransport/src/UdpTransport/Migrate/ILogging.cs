/*
 * Contract for an object whose logging can be read and switched on or off.
 */
namespace UdpTransport.Migrate
{
    public interface ILogging
    {
        bool Logging { get; set; }
    }
}
