/*
 * PropertyDescription pairs a NodeProperty with an optional RemotePointAdress. The address holds a
 * server id, an IP and three ports, each port parsed from a string. Identity rests only on
 * ServerId, so two addresses with the same ServerId but different IPs or ports are equal and hash
 * alike.
 */
using MinoVel.Entities.Main;
using System;

namespace MinoVel.Infrastructure.Common
{
    public class PropertyDescription
    {
        public PropertyDescription(NodeProperty property)
        {
            this.Property = property;
        }
        public NodeProperty Property { get; private set; }
        public RemotePointAdress RemotePointAdress { get; set; }
    }

    public class RemotePointAdress
    {
        public RemotePointAdress(string serverId, string ip, string treePort, string dataPort)
        {
            this.Ip = ip;

            int tmp;
            // A null or unparsable port string leaves tmp at 0, TryParse's failure value, so "abc"
            // gives TreePort 0 and throws no exception.
            int.TryParse(treePort, out tmp);
            this.TreePort = tmp;

            int.TryParse(dataPort, out tmp);
            this.DataPort = tmp;

            ServerId = serverId;
        }

        /// <summary>
        /// Reuses the four-argument constructor, then parses the HTTP port the same way, with 0 on
        /// failure.
        /// </summary>
        public RemotePointAdress(string serverId, string ip, string treePort, string dataPort, string httpPort)
            : this(serverId, ip, treePort, dataPort)
        {
            int tmp;
            int.TryParse(httpPort, out tmp);
            this.HttpPort = tmp;
        }

        public RemotePointAdress()
        {
        }

        public string ServerId { get; set; }
        public string Ip { get; set; }
        public int TreePort { get; set; }
        public int DataPort { get; set; }
        public int HttpPort { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((RemotePointAdress)obj);
        }

        protected bool Equals(RemotePointAdress other)
        {
            return string.Equals(ServerId, other.ServerId);
        }

        public override int GetHashCode()
        {
            return ServerId != null ? ServerId.GetHashCode() : 0;
        }
    }
}
