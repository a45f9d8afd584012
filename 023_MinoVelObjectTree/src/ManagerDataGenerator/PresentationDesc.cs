/*
 * Data holder for a presentation: id, name, flags, roles string and a sequence of
 * alias-to-property mappings in Mapings.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class PresentationDesc
    {
        public Guid PresentationId { get; set; }

        public string PresName { get; set; }

        public IEnumerable<PresentationMap> Mapings { get; set; }

        public string AllowedRoles { get; set; }

        public bool IsHidden { get; set; }

        public bool IsDefault { get; set; }
    }
}
