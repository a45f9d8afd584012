/*
 * A tag template holding a name and a system flag, linked to its source through SourceId.
 */
using System;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities.Templates
{
    public class TagTemplate : BaseEntity, ITemplateElement
    {
        /// <summary>
        /// Leaves IsSystem false; both other constructors set it to true.
        /// </summary>
        public TagTemplate()
        {
        }

        /// <summary>
        /// Generates a fresh Guid and chains to the id-and-name constructor.
        /// </summary>
        public TagTemplate(string name) : this(Guid.NewGuid(), name)
        {
        }

        public TagTemplate(Guid id, string name)
        {
            Name = name;
            Id = id;
            IsSystem = true;
        }

        [TemplatedProp] public string Name { get; set; }
        [TemplatedProp] public bool IsSystem { get; set; }
        public Guid? TemplateId { get; set; }

        [ParentLink] public Guid SourceId { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
