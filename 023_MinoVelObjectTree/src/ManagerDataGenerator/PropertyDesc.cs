/*
 * Data holder for one property: nullable id, name, typed DataType with a string default value,
 * tags, flags, alarm settings and free-form string attributes.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class PropertyDesc
    {

        /// <summary>
        /// Nullable, so a description can exist without an id.
        /// </summary>
        public Guid? Id { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }

        public EDataType DataType { get; set; }
        public String DefaultValue { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public bool IsArchive { get; set; }

        public string NetVarNames { get; set; }

        public bool CreateDefaultEqTask { get; set; }

        public AlarmPropInfo AlarmPropInfo { get; set; }

        public Dictionary<string, string> Attributes { get; set; }
    }
}
