/*
 * A node presentation, its properties and its tags, all entities that can be filled from
 * templates. NodePresentation.Clone goes through ClonePresentation, which runs the reflective
 * BaseEntity clone without the access list and copies that list only when Security is requested.
 * PresentationProperty keeps several settings as attribute-backed properties that read and write
 * its Attributes through EntityHelper instead of fields. A Tag can be created from a plain string
 * by implicit conversion.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Entities.Main
{
    public class NodePresentation : BaseEntity, IHasAttributes, IHasId, IHasTags, IHasAccessList, IHasTemplateId, IHasOriginalTemplateId
    {
        [TemplatedProp]
        public string DisplayName { get; set; }
        [TemplatedProp]
        public string Description { get; set; }
        /// <summary>
        /// A parent link, so a Copy given a parent id sets this to that id.
        /// </summary>
        [ParentLink]
        public Guid NodeId { get; set; }
        public Guid? TemplateId { get; set; }
        [TemplatedProp]
        public bool IsDefault { get; set; }
        [TemplatedProp]
        public string Content { get; set; }
        [TemplatedProp]
        public bool IsHidden { get; set; }
        [TemplatedProp]
        public int PresOrder { get; set; }
        public Guid OriginalTemplateId { get; set; }
        [DomainEntity]
        public IEnumerable<PresentationProperty> Properties { get; set; }
        [DomainEntity]
        public IEnumerable<Tag> Tags { get; set; }
        [DomainEntity]
        public IEnumerable<AccessControlRecord> AccessControlList { get; set; }
        [DomainEntity]
        public IEnumerable<AttributeItem> Attributes { get; set; }
        [TemplatedProp]
        public bool NoInherit { get; set; }
        /// <summary>
        /// Get-only, so reflective clone and copy skip it, and JsonIgnore keeps it out of JSON; it
        /// always reports Read.
        /// </summary>
        [JsonIgnore]
        public EPermissionType AvailablePermissions => EPermissionType.Read;

        public override string ToString()
        {
            return DisplayName;
        }
        /// <summary>
        /// Example: ClonePresentation(ENodeContent.Map) returns a clone whose AccessControlList is
        /// null, since Map lacks the Security bit; FullNode includes Security, so Clone() copies
        /// the list.
        /// </summary>
        public NodePresentation ClonePresentation(ENodeContent nodeContent)
        {
            // The access list is kept out of the generic path; Properties, Tags and Attributes
            // become new lists of items cloned by their own Clone.
            var res = Clone("AccessControlList") as NodePresentation;
            if (AccessControlList != null && nodeContent.HasFlag(ENodeContent.Security))
            {
                // Each record is cloned and the results are stored as an array, so the copy does
                // not share records with the source.
                res.AccessControlList = AccessControlList.Select(a => a.Clone() as AccessControlRecord).ToArray();
            }
            return res;
        }
        public override object Clone()
        {
            return ClonePresentation(ENodeContent.FullNode);
        }
    }
    public class PresentationProperty : BaseEntity, IHasTemplateId, IHasAttributes, IHasId
    {
        [TemplatedProp]
        public string Name { get; set; }
        [TemplatedProp]
        public string Description { get; set; }
        public Guid? TemplateId { get; set; }
        [ParentLink]
        public Guid PresentationId { get; set; }
        [TemplatedProp]
        public string AliasObjectName { get; set; }
        [TemplatedProp]
        public EPresPropType PropType { get; set; }
        [TemplatedProp]
        public EPropArchType PropArchType { get; set; }
        public Guid? LinkedNodeId { get; set; }
        public Guid? NodePresentationId { get; set; }
        public Guid? NodePropertyId { get; set; }
        /// <summary>
        /// Stored as the attribute named PresentationSource through EntityHelper; JsonIgnore keeps
        /// it out of JSON, so the value travels only inside Attributes.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string PresentationSource { get => EntityHelper.GetAttrValueString(this, "PresentationSource"); set => EntityHelper.SetAttributeValue(this, "PresentationSource", value); }
        [NotMapped]
        [JsonIgnore]
        public string NodeSource { get => EntityHelper.GetAttrValueString(this, "NodeSource"); set => EntityHelper.SetAttributeValue(this, "NodeSource", value); }
        [NotMapped]
        [JsonIgnore]
        public string PropertySource { get => EntityHelper.GetAttrValueString(this, "PropertySource"); set => EntityHelper.SetAttributeValue(this, "PropertySource", value); }
        /// <summary>
        /// Falls back to 0, which is ERelaitiveType.Child, when the helper returns null.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public ERelaitiveType RelaitiveType { get => EntityHelper.GetAttrValueEnum<ERelaitiveType>(this, "RelaitiveType") ?? 0 ; set => EntityHelper.SetAttributeValue(this, "RelaitiveType", value); }
        [NotMapped]
        [JsonIgnore]
        public int? MaxLevel { get => EntityHelper.GetAttrValue<int>(this, "MaxLevel"); set => EntityHelper.SetAttributeValue(this, "MaxLevel", value); }
        [NotMapped]
        [JsonIgnore]
        public int? MinLevel { get => EntityHelper.GetAttrValue<int>(this, "MinLevel"); set => EntityHelper.SetAttributeValue(this, "MinLevel", value); }

        [DomainEntity]
        public IEnumerable<AttributeItem> Attributes { get; set; }
        public override string ToString()
        {
            return Name;
        }
        public bool IsTemplatedLink { get; set; }
    }

    public class Tag: BaseEntity, IHasTemplateId
    {
        /// <summary>
        /// A public parameterless constructor is required because BaseEntity.Clone and Copy create
        /// instances with Activator.CreateInstance.
        /// </summary>
        public Tag() { }
        /// <summary>
        /// Named construction marks the tag as a system tag and gives it a fresh Id.
        /// </summary>
        public Tag(string name)
        {
            Name = name;
            Id = Guid.NewGuid();
            IsSystem = true;
        }
        [TemplatedProp]
        public string Name { get; set; }
        [TemplatedProp]
        public bool IsSystem { get; set; }
        public Guid? TemplateId { get; set; }
        /// <summary>
        /// A parent link, so copying the owning entity rewrites this to the new owner's Id.
        /// </summary>
        [ParentLink]
        public Guid SourceId { get; set; }
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Yields a non-system tag with a new Id: Tag t = "pump" has IsSystem false, while new
        /// Tag("pump") has IsSystem true, and every conversion creates a distinct Id.
        /// </summary>
        public static implicit operator Tag(string tagname)
        {
            var tg = new Tag
            {
                Id = Guid.NewGuid()
                    ,
                IsSystem = false
                    ,
                Name = tagname
            };
            return tg;
        }
    }
}
