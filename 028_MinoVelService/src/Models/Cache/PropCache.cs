/*
 * Cached copy of a node property, created by NodeCache.Create with the owning NodeCache as Parent.
 * It carries display settings, the current PropertyValue, an optional linked property id read from
 * the "PropertyLink" attribute, and the property's attributes converted to AttributeCache so they
 * can be looked up by name.
 */
using MinoVel.Core.Cache;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace MinoVel.Service.Models.Cache
{
    public class PropCache : IHasPropertyId, IPropCache, IHasAccessList, IHasId, IHasTagString
    {
        public Guid Id { get; set; }

        public NodeCache Parent { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public EDataType DataType { get; set; }

        public bool IsArchive { get; set; }

        public bool ReadOnly { get; set; }

        public string Color { get; set; }

        public double? ScaleUpper { get; set; }

        public double? ScaleLower { get; set; }

        public string Format { get; set; }

        public bool IsDefault { get; set; }

        public string MeasUnit { get; set; }

        public PropertyValue Value  { get; set; }

        public Guid? LinkedProp { get; set; }

        internal IEnumerable<AttributeCache> Attributes { get; set; }

        /// <summary>
        /// Returns the value of the first attribute whose name matches exactly, with a
        /// case-sensitive ordinal comparison, or null when there are no attributes or no name
        /// matches.
        /// </summary>
        public string GetAttributeStringValue(string attrName)
        {
            var attr = Attributes?.FirstOrDefault(a => a.Name == attrName);
            if (attr == null)
                return null;
            return attr.Value;
        }

        public IEnumerable<AccessControlRecord> AccessControlList { get; set; }

        public bool NoInherit { get; set; }

        /// <summary>
        /// Properties offer Read and Edit.
        /// </summary>
        public EPermissionType AvailablePermissions => EPermissionType.Read | EPermissionType.Edit;

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Implements IHasPropertyId; a property reports its own Id.
        /// </summary>
        public Guid GetPropertyId() => this.Id;

        public static PropCache Create(NodeProperty prop, NodeCache parent)
        {
            // Attributes is a deferred Select over the source attributes, so each enumeration
            // creates new AttributeCache objects from prop.Attributes as it stands at that moment.
            var result = new PropCache()
            {
                Id = prop.Id,
                Parent = parent,
                DisplayName = prop.DisplayName,
                Description = prop.Description,
                DataType = prop.DataType,
                IsArchive = prop.IsArchive,
                ReadOnly = prop.ReadOnly,
                Color = prop.Color,
                ScaleUpper = prop.ScaleUpper,
                ScaleLower = prop.ScaleLower,
                Format = prop.Format,
                MeasUnit = prop.MeasUnit,
                IsDefault = prop.IsDefault,
                AccessControlList = prop.AccessControlList,
                NoInherit = prop.NoInherit,
                Value = prop.Value,
                LinkedProp = prop.GetAttrValue<Guid>("PropertyLink"),
                Attributes = prop.Attributes == null ? null : prop.Attributes.Select(AttributeCache.Create)

            };
            // Tags stays null when the source has none; otherwise it becomes an array of tag
            // names.
            if (prop.Tags != null)
            {
                result.Tags = prop.Tags.Select(t => t.Name).ToArray();
            }
            return result;
        }

    }
}
