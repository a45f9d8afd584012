/*
 * A node property template that carries a value through ValueContainer together with an update
 * time and update mode, plus tag, attribute and access control template lists. It is attached to
 * its owner through ParentId and implements both the value and the value template interfaces, so
 * the same object serves where either is expected.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Entities.Templates
{
    public class NodePropertyTemplate : BaseEntity, IHasAccessListTemplates, IHasValueTemplate, IHasValue, ITemplateElement, IHasAttributesTemplates, IHasAttributes, IHasTagTemplates
    {
        [TemplatedProp] public string DisplayName { get; set; }
        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }
        [TemplatedProp] public EDataType PropertyDataType { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public bool IsArchive { get; set; }
        [TemplatedProp] public bool IsHidden { get; set; }
        [DomainEntity] public IEnumerable<TagTemplate> TagTemplates { get; set; }
        /// <summary>
        /// Carries both NotMapped and TemplatedProp, unlike the other members here, which carry at
        /// most one of the two markers.
        /// </summary>
        [NotMapped] [TemplatedProp] public ValueContainer ValueContainer { get; set; }
        [TemplatedProp] public DateTime UpdateValueTime { get; set; }
        [TemplatedProp] public EUpdateValueMode UpdateValueMode { get; set; }

        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
        [DomainEntity] public IEnumerable<AccessControlRecordTemplate> AccessListTemplate { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }
    }
}
