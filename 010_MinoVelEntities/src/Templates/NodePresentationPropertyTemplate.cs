/*
 * A presentation property template tied to its presentation template through
 * NodePresentationTemplateId, with optional links to a node, a presentation and a node property.
 * Its NodeSource and PresentationSource values are not stored fields but are looked up through
 * EntityHelper on each access.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using Newtonsoft.Json;

namespace MinoVel.Entities.Templates
{
    public class NodePresentationPropertyTemplate : BaseEntity, IHasAttributesTemplates, ITemplateElement, IHasAttributes
    {
        [TemplatedProp] public string Name { get; set; }
        [TemplatedProp] public string Description { get; set; }


        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid NodePresentationTemplateId { get; set; }

        [TemplatedProp] public EPresPropType PropType { get; set; }
        [TemplatedProp] public EPropArchType PropArchType { get; set; }

        public Guid? LinkedNodeId { get; set; }

        /// <summary>
        /// Read-only and looked up on every get under the key NodeSource, passing null as the last
        /// argument; it has no setter.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string NodeSource => EntityHelper.GetTmplAttrValueString(this, "NodeSource", null);

        /// <summary>
        /// Same lookup as NodeSource, under the key PresentationSource.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string PresentationSource => EntityHelper.GetTmplAttrValueString(this, "PresentationSource", null);

        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        public Guid? NodePresentationId { get; set; }
        public Guid? NodePropertyId { get; set; }
        [TemplatedProp] public string AliasObjectName { get; set; }

        public bool IsTemplatedLink { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
