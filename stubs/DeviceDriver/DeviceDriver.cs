// Stand-in for a device driver: a device plug-in that the channel host (019) loads from the bytes
// of a channel's "ChannelLogics" file property (the first public class implementing
// IChannelLogics). Written from what DriverWrapper calls; the device it drives is a memory of
// register values.
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Common;
using MinoVel.Core.Driver;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;

namespace DeviceDriver
{
    /// <summary>
    /// A device whose registers are the properties of the nodes under the channel: each starts
    /// with the value the tree gives it, a write is kept, and a read returns the kept value.
    /// </summary>
    public class MemoryDevice : IChannelLogics
    {
        private readonly Dictionary<Guid, PropertyValue> _registers = new Dictionary<Guid, PropertyValue>();
        private List<Guid> _subscribed = new List<Guid>();

        public void Initialize(NodeHierarchy settings)
        {
            var added = new List<Guid>();
            lock (_registers)
            {
                foreach (var prop in settings.GetCollectionData().Where(n => n.Id != settings.Id).SelectMany(n => n.Properties))
                {
                    if (!_registers.ContainsKey(prop.Id))
                    {
                        _registers[prop.Id] = prop.Value;
                        added.Add(prop.Id);
                    }
                }
                // a register subscribed before it existed is read once it exists
                added = added.Intersect(_subscribed).ToList();
            }
            ChannelChanged?.Invoke(this, new ChannelStateEventArgs { ChannelState = EChannelState.Good });
            Report(added);
        }

        public void SetSources(NodeHierarchy sources)
        {
        }

        /// <summary>
        /// Reads the newly subscribed registers that exist and reports their values.
        /// </summary>
        public void SetSubscription(IEnumerable<Guid> subscribedNetVars)
        {
            List<Guid> added;
            lock (_registers)
            {
                var subscribed = subscribedNetVars.ToList();
                added = subscribed.Except(_subscribed).Where(_registers.ContainsKey).ToList();
                _subscribed = subscribed;
            }
            Report(added);
        }

        /// <summary>
        /// Writes the values into their registers and answers with what the registers hold now.
        /// </summary>
        public IEnumerable<PropertyValue> ChangeDataValues(IEnumerable<PropertyValue> settings)
        {
            var written = new List<Guid>();
            lock (_registers)
            {
                foreach (var value in settings.Where(v => _registers.ContainsKey(v.PropertyId)))
                {
                    _registers[value.PropertyId] = value;
                    written.Add(value.PropertyId);
                }
            }
            return Read(written);
        }

        private IEnumerable<PropertyValue> Read(IEnumerable<Guid> ids)
        {
            var now = DateTime.UtcNow;
            lock (_registers)
            {
                return ids.Where(id => _registers.TryGetValue(id, out var v) && v != null)
                          .Select(id => PropertyValue.Create(id, _registers[id].ValueContainer.CreateCopy(), _registers[id].CreationTime, Quality.GOOD, now))
                          .ToList();
            }
        }

        private void Report(IEnumerable<Guid> ids)
        {
            var values = Read(ids).ToArray();
            if (values.Any())
                VariablesChanged?.Invoke(this, new ValuesChangedArgs(values, null));
        }

        public event EventHandler<ValuesChangedArgs> VariablesChanged;
        public event EventHandler<ValuesChangedArgs> StatisticsChanged;
        public event EventHandler<IEnumerable<NodeDomainOperation>> SourcesChanged;
        public event EventHandler<ChannelStateEventArgs> ChannelChanged;

        public void Dispose()
        {
            _subscribed = new List<Guid>();
        }
    }
}
