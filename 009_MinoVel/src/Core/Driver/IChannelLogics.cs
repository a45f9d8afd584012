/*
 * Declares a channel's logic. It is initialised from a settings hierarchy and given source nodes
 * and subscribed variable ids. It applies requested value changes and returns values, and it
 * reports variable, statistics, source and channel state changes through events.
 */
using System;
using System.Collections.Generic;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Driver
{
    /// <summary>
    /// The numeric values rise from Error at 0 to Good at 2.
    /// </summary>
    public enum EChannelState
    {
        Error = 0,
        Warning = 1,
        Good = 2,
    }

    public interface IChannelLogics : IDisposable
    {
        void Initialize(NodeHierarchy settings);

        void SetSources(NodeHierarchy sources);

        void SetSubscription(IEnumerable<Guid> subscribedNetVars);

        IEnumerable<PropertyValue> ChangeDataValues(IEnumerable<PropertyValue> settings);

        event EventHandler<ValuesChangedArgs> VariablesChanged;

        event EventHandler<ValuesChangedArgs> StatisticsChanged;

        event EventHandler<IEnumerable<NodeDomainOperation>> SourcesChanged;
	    
        event EventHandler<ChannelStateEventArgs> ChannelChanged;
    }
}
