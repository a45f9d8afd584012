/*
 * A presentation property template owned through ParentId, with PropType, PropArchType and
 * AliasObjectName fields plus attribute and attribute template lists.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities.Templates
{
    public class PresentationPropertyTemplate : BaseEntity, IHasAttributesTemplates, ITemplateElement, IHasAttributes
    {
        /// <summary>
        /// Unlike NodePresentationPropertyTemplate, none of the scalar fields here, Name and the
        /// type fields included, are marked TemplatedProp.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }

        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }

        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }

        public override string ToString()
        {
            return Name;
        }

        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        public EPresPropType PropType { get; set; }
        public EPropArchType PropArchType { get; set; }
        public string AliasObjectName { get; set; }
    }
}
