/*
 * Record linking a registered name and its tags to a property id and its latest value.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Common
{
    internal class PropertyStorageItem
    {
        public PropertyValue Value { get; set; }

        public string Name { get; set; }

        public string[] Tags { get; set; }

        public Guid ProertyId { get; set; }
    }
}
