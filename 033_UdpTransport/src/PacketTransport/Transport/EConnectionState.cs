/*
 * Three connection states, declared in the order Offline, Enabled, Connected.
 */
namespace PacketTransport.Transport
{
    public enum EConnectionState
    {
        Offline,
        Enabled,
        Connected
    }
}
