/*
 * Copies an attribute's id, name, update time and value into settable properties and rebuilds an
 * attribute from them.
 */
using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Infrastructure.Tools
{
    internal class AttributeSerializeModel
    {
        public AttributeSerializeModel()
        {
        }

        public AttributeSerializeModel(AttributeItem attribute)
        {
            Id = attribute.Id;
            Name = attribute.Name;
            UpdateTime = attribute.UpdateTime;
            Value = attribute.Value;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime UpdateTime { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// The owning id is not stored here; SerilaizeModel passes its own Id, so each rebuilt
        /// attribute points at its container.
        /// </summary>
        public AttributeItem ToEntity(Guid sourceId)
        {
            return new AttributeItem(Id, sourceId, Name, UpdateTime, Value);
        }
    }
}
