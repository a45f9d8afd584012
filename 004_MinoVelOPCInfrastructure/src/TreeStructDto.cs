/*
 * Data carriers: PropDto describes one property with its path, id, value, type and read-only flag,
 * and TreeStructDto nodes form a tree whose properties are Guid-string pairs.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.OPC.Infrastructure
{
    [System.Diagnostics.DebuggerDisplay("{Path}/{Name} ({Id}) = {Value}")]
    public class PropDto
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public Guid Id { get; set; }
        public MinoVel.Infrastructure.Common.PropertyValue Value { get; set; }
        public bool ReadOnly { get; set; }
        public MinoVel.Infrastructure.Common.EDataType DataType { get; set; }
    }

    public class TreeStructDto
    {
        public TreeStructDto()
        {
            // Children starts empty, so nodes can be added without a null check. Props stays null
            // until it is set.
            Children = new List<TreeStructDto>();
        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<TreeStructDto> Children { get; set; }
        public List<KeyValuePair<Guid, string>> Props { get; set; }
    }
}
