/*
 * Event arguments with new and, optionally, previous property values, each copied into an array
 * when built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Data
{
    public class ValuesChangedArgs : EventArgs
    {
        public PropertyValue[] PropertyValues { get; private set; }

        public PropertyValue[] OldPropertyValues { get; private set; }

        public ValuesChangedArgs(IEnumerable<PropertyValue> propertyValues
            , IEnumerable<PropertyValue> oldPropertyValues = null)
        {
            // A null sequence becomes an empty array, so handlers can loop over both arrays
            // without null checks. ToArray also takes a snapshot, so later changes to the caller's
            // collection aren't seen.
            PropertyValues = propertyValues != null
                                 ? propertyValues.ToArray()
                                 : new PropertyValue[0];

            OldPropertyValues = oldPropertyValues != null
                                    ? oldPropertyValues.ToArray()
                                    : new PropertyValue[0];
        }
    }
}
