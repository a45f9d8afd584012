/*
 * Cached copy of a node presentation with its properties, tags and access list. Create maps a
 * NodePresentation field by field, storing PresOrder as Order and keeping only the tag names.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MinoVel.Service.Models.Cache
{
    public class PresCache : IHasAccessList, IHasId, IHasTagString
    {
        /// <summary>
        /// The constructor sets an empty property list, but Create then assigns pres.Properties, so
        /// a null source leaves Properties null.
        /// </summary>
        public PresCache()
        {
            Properties = new List<PresentationProperty>();
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool IsHidden { get; set; }

        public bool IsDefault { get; set; }
        public int Order { get; set; }

        public Guid? OriginalTemplateId { get; set; }

        public IEnumerable<PresentationProperty> Properties { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public IEnumerable<AccessControlRecord> AccessControlList { get; set; }

        public bool NoInherit { get; set; }

        /// <summary>
        /// Presentations offer only the Read permission.
        /// </summary>
        public EPermissionType AvailablePermissions => EPermissionType.Read;

        public override string ToString()
        {
            return DisplayName;
        }

        public static PresCache Create(NodePresentation pres)
        {
            // Create does not set IsDefault, so it stays false; Tags stays null when the source
            // has no tag list.
            return new PresCache()
            {
                Id = pres.Id,
                DisplayName = pres.DisplayName,
                Description = pres.Description,
                IsHidden = pres.IsHidden,
                OriginalTemplateId = pres.OriginalTemplateId,
                Properties = pres.Properties,
                Tags = pres.Tags?.Select(p => p.Name).ToArray(),
                AccessControlList = pres.AccessControlList,
                NoInherit = pres.NoInherit,
                Order = pres.PresOrder,
            };
        }

    }
}
