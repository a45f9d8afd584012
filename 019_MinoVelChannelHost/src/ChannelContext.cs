using System;
using System.Collections.Generic;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Core.Driver;
using MinoVel.Entities;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;

namespace MinoVel.ChannelHost
{
    internal class ChannelContext
    {
        public ITreeClient Treeclient { get; private set; }
        public IDataClient DataClient { get; private set; }
        public IDataServer ChannelServer { get; private set; }
        public IDataClient CommandClient { get; private set; }
        public IChannelLogics ChannelLogics { get; private set; }
        public NodeHierarchy Struct { get; private set; }
        public Dictionary<Guid, PropertyValue> Cache { get; private set; }
        public List<Guid> Subscription { get; private set; }

        public void Initialize()
        {}
    }
}
