/*
 * Enum of a load state: not set, load error or load success.
 */
namespace MinoVel.ChannelHost
{
    internal enum EDllState
    {
        NotSet,
        LoadError,
        LoadSuccess
    }
}
