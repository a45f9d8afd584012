/*
 * A presentation template owned through ParentId, holding content, visibility, default and
 * ordering fields plus child lists of property, attribute, tag and access control templates. It
 * keeps both TemplateId and OriginalTemplateId; only the scalar display and content fields are
 * marked TemplatedProp, while the ids and collections are not.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities.Templates
{
    public class NodePresentationTemplate : BaseEntity, IHasAccessListTemplates, ITemplateElement, IHasOriginalTemplateId, IHasAttributes, IHasTagTemplates
    {
        public Guid? TemplateId { get; set; }

        public Guid OriginalTemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }
        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public string Content { get; set; }
        [TemplatedProp] public bool IsDefault { get; set; }
        [TemplatedProp] public bool IsHidden { get; set; }
        [TemplatedProp] public int PresOrder { get; set; }
        [DomainEntity] public IEnumerable<NodePresentationPropertyTemplate> PresentationProperties { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
        [DomainEntity] public IEnumerable<TagTemplate> TagTemplates { get; set; }
        [DomainEntity] public IEnumerable<AccessControlRecordTemplate> AccessListTemplate { get; set; }


        /// <summary>
        /// Returns DisplayName with no fallback, so an unnamed template yields null.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }

        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }
    }
}
