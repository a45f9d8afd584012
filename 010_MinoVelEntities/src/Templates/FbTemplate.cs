/*
 * A block template stored as a Node, holding source code plus alias, inner block, attribute and
 * tag template collections; traversal over IFbTemplate descends through InnerBlocks.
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
	[TablePerType]
    public class FbTemplate : Node, IFbTemplate, ITemplate
    {
        public string SourceCode { get; set; }
        [DomainEntity] public IEnumerable<FbAliasTemplate> Aliases { get; set; }
        [DomainEntity] public IEnumerable<FbTemplateInstance> InnerBlocks { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
        [DomainEntity] public IEnumerable<TagTemplate> TagTemplates { get; set; }

        /// <summary>
        /// The IFbTemplate children are the InnerBlocks collection itself, so a null InnerBlocks
        /// yields null children.
        /// </summary>
        IEnumerable<IFbTemplate> IHierarchable<IFbTemplate>.Children => InnerBlocks;

        [NotMapped]
        [JsonIgnore]
        public string Version
        {
            // There is no backing field: the value lives in the entity attribute named Version, so
            // reads and writes both go through EntityHelper.
            get => EntityHelper.GetAttrValueObj<string>(this, "Version");
            set => EntityHelper.SetAttributeValue(this, "Version", value);
        }

        [NotMapped]
        [JsonIgnore]
        public bool NativeTemplate { get; set; }

        [NotMapped]
        [JsonIgnore]
        public override bool IsFbTemplate
        {
            // The getter is fixed to true and the setter discards what it is given, so no
            // assignment can clear the flag.
            get => true;
            set => _ = value;
        }
    }
}
