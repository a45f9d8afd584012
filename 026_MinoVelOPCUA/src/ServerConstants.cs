/*
 * Holds the server's component name and its namespace URI.
 */
namespace MinoVel.OPCUA
{
    internal static class ServerConstants
    {
        public const string ComponentName = "OpcUaServer";
        public const string NamespaceUri = "Nordero/Minovel/OPCUA/Objects";
    }
}
