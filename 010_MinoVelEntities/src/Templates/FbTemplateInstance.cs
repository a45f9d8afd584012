/*
 * A block entry nested under a parent through ParentId, keeping both the current TemplateId and an
 * OriginalTemplateId, its own execute order, error flag, position (CoordX, CoordY) and size, and
 * nested aliases and inner blocks. Because it also implements IFbTemplate with Children mapped to
 * InnerBlocks, a hierarchy walk can recurse through instances to any depth.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;

namespace MinoVel.Entities.Templates
{
    public sealed class FbTemplateInstance : BaseEntity, ITemplateElement, IHasId, IHasTemplateId, IFbTemplate, IHasOriginalTemplateId, IHasAttributes
    {
        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        /// <summary>
        /// Same mapping as on FbTemplate, so recursion over IFbTemplate treats templates and their
        /// nested instances alike.
        /// </summary>
        IEnumerable<IFbTemplate> IHierarchable<IFbTemplate>.Children => InnerBlocks;

        public Guid? TemplateId { get; set; }

        public Guid OriginalTemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }
        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }

        [NotMapped] public bool NativeTemplate { get; set; }
        [TemplatedProp] public int ExecuteOrder { get; set; }
        [TemplatedProp] public string SourceCode { get; set; }
        [TemplatedProp] public bool ErrorBrake { get; set; }
        [TemplatedProp] public double CoordX { get; set; }
        [TemplatedProp] public double CoordY { get; set; }
        [TemplatedProp] public double Width { get; set; }
        [TemplatedProp] public double Height { get; set; }
        [DomainEntity] public IEnumerable<FbAliasTemplate> Aliases { get; set; }
        [DomainEntity] public IEnumerable<FbTemplateInstance> InnerBlocks { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }

        /// <summary>
        /// Returns null when DisplayName is unset; unlike the alias types there is no fallback
        /// name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
