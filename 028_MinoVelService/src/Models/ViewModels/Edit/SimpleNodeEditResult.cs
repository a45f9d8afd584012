/*
 * Carries one node back from an edit: change flags, the parent id as a Guid, and child results for
 * the hierarchy interface. It also holds edit results for properties, tags, access entries and
 * attributes, plus the loaded Node and its template's access record.
 */
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Service.ViewModels.Edit;
using System;
using System.Collections.Generic;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class SimpleNodeEditResult : SimpleNodeEditModel, IHasAccessListResult, IHierarchable<SimpleNodeEditResult>
    {
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEdited { get; set; }
        public bool AclChanged { get; set; }

        public Guid ParentId { get; set; }
        public IEnumerable<SimplePropEditResult> Properties { get; set; }
        public IEnumerable<SimpleNodeEditResult> Children { get; set; }
        public IEnumerable<TagEditResult> Tags { get; set; }
        public IEnumerable<AccessControlResult> AccessControlList { get; set; }
        public IEnumerable<AttrEditResult> Attributes { get; set; }
        public Node Object { get; set; }
        public AccessControlRecord TemplateAccessList { get; set; }
    }
}
