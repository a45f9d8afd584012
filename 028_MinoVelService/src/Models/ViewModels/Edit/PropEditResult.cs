/*
 * Carries the outcome of editing one property. It holds the submitted edit model plus flags for
 * what changed (value, templated value, attributes, binding, ACL), flags for creation and
 * deletion, and per-item results for tags, templated tags, attributes and access entries.
 */
using System.Collections.Generic;
using MinoVel.Entities;
using MinoVel.Core;
using MinoVel.Service.Interfaces;
using MinoVel.Service.ViewModels.Edit;

namespace MinoVel.Service.Models.ViewModels.Edit {
  public class PropEditResult : PropEditModel, IHasAccessListResult {
    #region Readonly

    public bool ValueChanged { get; set; }

    public bool TemplatedValueChanged { get; set; }

    public bool IsNew { get; set; }

    public bool IsAttributeChanged { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsBindChanged { get; set; }
    #endregion

    #region HasTagsResult

    public IEnumerable<TagEditResult> Tags { get; set; }

    public IEnumerable<TagEditResult> TemplatedTags { get; set; }

    #endregion

    public IEnumerable<AttrEditResult> Attributes { get; set; }

    #region HasInheritsResult

    public bool NoInherit { get; set; }

    public bool AclChanged { get; set; }

    public IEnumerable<AccessControlResult> AccessControlList { get; set; }
    #endregion    
  }
}
