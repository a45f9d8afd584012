/*
 * Callbacks that carry a remote IPEndPoint, with or without received bytes.
 */
using System.Net;

namespace UdpTransport.Migrate
{
    public delegate void TransportData(IPEndPoint endPoint, byte[] data);
    public delegate void TransportNotify(IPEndPoint endPoint);
}
