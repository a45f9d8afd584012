namespace Messaging.Enums
{
    /// <summary>
    /// The numeric values are explicit, so their order can change without changing them.
    /// </summary>
    public enum  ETransportType
    {
        /// <summary>
        /// UDP
        /// </summary>
        Udp = 0,

        /// <summary>
        /// TCP
        /// </summary>
        Tcp=1
    }

    
}
