/*
 * A presentation template stored as a Node with its content, property, attribute and tag
 * templates; Version is kept in the entity attribute named Version rather than in a field of its
 * own.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using Newtonsoft.Json;

namespace MinoVel.Entities.Templates
{
	[TablePerType]
    public class PresentationTemplate : Node, ITemplate, IHasTagTemplates
    {
        public string Content { get; set; }
        [DomainEntity] public IEnumerable<PresentationPropertyTemplate> PresentationProperties { get; set; }
        [DomainEntity] public IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }

        [NotMapped]
        [JsonIgnore]
        public string Version
        {
            get => EntityHelper.GetAttrValueObj<string>(this, "Version");
            set => EntityHelper.SetAttributeValue(this, "Version", value);
        }

        public override string ToString()
        {
            return DisplayName;
        }

        [DomainEntity] public IEnumerable<TagTemplate> TagTemplates { get; set; }

        [NotMapped]
        [JsonIgnore]
        public bool NativeTemplate { get; set; }

        [NotMapped]
        [JsonIgnore]
        public override bool IsPresTemplate
        {
            // Always reports true and discards any assigned value, so no assignment can clear the
            // flag.
            get => true;
            set => _ = value;
        }
    }
}
