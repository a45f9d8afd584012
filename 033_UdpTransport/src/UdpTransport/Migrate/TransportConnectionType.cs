/*
 * The kinds of connection a transport can use, from IPC and remoting to UDP, TCP and in-process.
 */
namespace UdpTransport.Migrate
{
    public enum TransportConnectionType
    {
        IPC,
        Remoting,
        UDP,
        TCP,
        InProc,
        NorvedexChannel
    }
}
