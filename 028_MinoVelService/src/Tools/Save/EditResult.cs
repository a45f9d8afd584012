/*
 * Pairs node domain operations with property values for a save; both are public fields and are
 * null in a default struct.
 */
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using System.Collections.Generic;

namespace MinoVel.Service.Tools.Save
{
    public struct EditResult
    {
        public IEnumerable<NodeDomainOperation> DomainOperations;
        public IEnumerable<PropertyValue> Values;
    }
}
