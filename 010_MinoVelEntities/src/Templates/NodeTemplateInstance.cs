/*
 * A node template tree entry: display fields, an icon content string and lists of property, tag,
 * task, presentation, attribute and access control templates, with nested children of the same
 * type. TemplatedType names Node as its target type, and the explicit IHierarchable member returns
 * the same Children list, so traversal over INodeTemplate sees the same nested instances.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Hierarchy;
using Newtonsoft.Json;

namespace MinoVel.Entities.Templates
{
    [TemplatedType(TargetType = typeof(Node))]
    public class NodeTemplateInstance : BaseEntity, INodeTemplate, IHasOriginalTemplateId
    {
        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public string TemplatedIconContent { get; set; }

        [ParentLink] public Guid ParentId { get; set; }

        public Guid? TemplateId { get; set; }
        public Guid OriginalTemplateId { get; set; }
        [DomainEntity] public IEnumerable<NodePropertyTemplate> PropertyTemplates { get; set; }
        [DomainEntity] public IEnumerable<TagTemplate> TagTemplates { get; set; }
        [DomainEntity] public IEnumerable<NodeTaskTemplate> TaskTemplates { get; set; }
        [DomainEntity] public IEnumerable<NodePresentationTemplate> PresentationTemplates { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
        [DomainEntity] public IEnumerable<AccessControlRecordTemplate> AccessListTemplate { get; set; }
        /// <summary>
        /// Nested instances of this same type, forming the tree that is walked through
        /// INodeTemplate.
        /// </summary>
        [DomainEntity] public IEnumerable<NodeTemplateInstance> Children { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        IEnumerable<INodeTemplate> IHierarchable<INodeTemplate>.Children => Children;

        /// <summary>
        /// JsonIgnore keeps this flag out of Newtonsoft serialization, so its value is not carried
        /// through JSON.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool NativeTemplate { get; set; }
    }
}
