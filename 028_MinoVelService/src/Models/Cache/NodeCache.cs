/*
 * Builds an in-memory snapshot of a Node for the web cache. Create copies the scalar fields,
 * derives the template and icon flags, and converts presentations, properties, attributes and tags
 * into their cache forms. Each PropCache gets a back reference to the NodeCache being built, and
 * properties are keyed by id so that callers such as AlarmSubscribe can look them up.
 */
using MinoVel.Core.Cache;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models.Cache
{
    public enum EIconType
    {
        None,
        System,
        Custom
    }

    public class NodeCache : INodeCache, IHasAccessList, IHasId, IHasTagString
    {
        public static NodeCache Create(Node model)
        {
            // TemplateInstance is true only for a non-template node whose TemplateId differs from
            // its OriginalTemplateId. IconType is None for null or empty icon content, System when
            // SystemIcons recognizes the content, and Custom otherwise. Null attribute or tag
            // lists stay null.
            var result = new NodeCache()
            {
                Id = model.Id,
                DisplayName = model.DisplayName,
                Description = model.Description,
                ParentId = model.ParentId,
                OriginalTemplateId = model.OriginalTemplateId,
                NoInherit = model.NoInherit,
                TemplateInstance = model.OriginalTemplateId != model.TemplateId && !model.IsTemplate,
                IsNodeTemplate = model.IsNodeTemplate,
                IsFbTemplate = model.IsFbTemplate,
                IsPresTemplate = model.IsPresTemplate,
                IconType = string.IsNullOrEmpty(model.IconContent) ? EIconType.None : SystemIcons.IsSystem(model.IconContent) ? EIconType.System : EIconType.Custom,
                HierarchyPath = model.HierarchyPath,
                Attributes = model.Attributes?.Select(AttributeCache.Create).ToList(),
                Tags = model.Tags?.Select(t => t.Name).ToList()
            };
            result.AccessControlList = model.AccessControlList;

            // Presentations stays null when the model has none; PresSubscribeDesc tests for null
            // before using it.
            if (model.Presentations != null)
            {
                result.Presentations = model.Presentations.Select(PresCache.Create).ToArray();
            }

            // Properties is never null after Create; two properties with the same id would make
            // ToDictionary throw ArgumentException.
            result.Properties = model.Properties != null ? model.Properties.Select(p => PropCache.Create(p, result)).ToDictionary(p => p.Id) : new Dictionary<Guid, PropCache>();

            return result;
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public Guid? OriginalTemplateId { get; set; }

        public Guid? ParentId { get; set; }

        public bool NoInherit { get; set; }

        public bool IsNodeTemplate { get; set; }

        public bool IsFbTemplate { get; set; }

        public bool IsPresTemplate { get; set; }

        public bool IsTemplate => this.IsNodeTemplate || this.IsFbTemplate || this.IsPresTemplate;

        public EIconType IconType { get; set; }

        public string HierarchyPath { get; set; }

        public bool TemplateInstance { get; private set; }

        public IEnumerable<PresCache> Presentations { get; set; }

        public Dictionary<Guid, PropCache> Properties { get; set; }

        internal IEnumerable<AttributeCache> Attributes { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public IEnumerable<AccessControlRecord> AccessControlList { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Returns the fixed mask 0x0000FFFF, whatever the node's data.
        /// </summary>
        public EPermissionType AvailablePermissions => (EPermissionType)0x0000FFFF;

        /// <summary>
        /// The explicit interface view exposes only the dictionary values.
        /// </summary>
        IEnumerable<IPropCache> INodeCache.Properties => Properties.Values;
    }
}
