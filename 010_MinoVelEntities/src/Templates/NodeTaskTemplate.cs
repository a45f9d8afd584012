/*
 * A node task template attached through ParentId, with run flags, stored DllContent and a list of
 * alias templates that point back to it through NodeTaskId.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities.Templates
{
    public class NodeTaskTemplate : BaseEntity, IHasAttributesTemplates, ITemplateElement, IHasOriginalTemplateId, IHasAttributes
    {
        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }
        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public bool AlwaysRun { get; set; }
        [TemplatedProp] public bool RunAtEdit { get; set; }

        /// <summary>
        /// Here OriginalTemplateId is marked TemplatedProp, as are DllContent and the run flags,
        /// unlike on the node and presentation template instances.
        /// </summary>
        [TemplatedProp] public Guid OriginalTemplateId { get; set; }
        [TemplatedProp] public string DllContent { get; set; }

        [DomainEntity] public IEnumerable<NodeTaskAliasTemplate> Aliases { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }

        /// <summary>
        /// Returns DisplayName as it is, null included.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
