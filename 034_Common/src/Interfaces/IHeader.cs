/*
 * Read-only name and version pair, carried by NewChannelArgs for a new channel.
 */
namespace Common.Interfaces
{
    public interface IHeader
    {
        string Name { get; }
        string Version { get; }
    }
}
