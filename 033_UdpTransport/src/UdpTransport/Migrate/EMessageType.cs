/*
 * Internal message-kind enumeration whose only member is Exception.
 */
using System;

namespace UdpTransport.Migrate
{
    enum EMessageType
    {
        Exception,
    }
}
