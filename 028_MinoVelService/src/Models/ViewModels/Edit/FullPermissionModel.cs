/*
 * Holds per-right permission state for the editor, where each right is a PermissionItem with a
 * value and the node it is inherited from. The constructor fills every item with a default false
 * item. Init then replaces the items for flags set in an EPermissionType, tagging them with the
 * source node's id and name.
 */
using MinoVel.Entities.Common;
using MinoVel.Service.Models.Cache;
using System;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class FullPermissionModel
    {
        public FullPermissionModel()
        {
            Read = new PermissionItem();
            Edit = new PermissionItem();
            SetPermissions = new PermissionItem();
            Configure = new PermissionItem();
            AddChild = new PermissionItem();
            DeleteChild = new PermissionItem();
            ReadDeleted = new PermissionItem();
            Delete = new PermissionItem();
            Ack = new PermissionItem();
        }

        public PermissionItem Read { get; set; }
        public PermissionItem Edit { get; set; }
        public PermissionItem SetPermissions { get; set; }
        public PermissionItem Configure { get; set; }
        public PermissionItem AddChild { get; set; }
        public PermissionItem DeleteChild { get; set; }
        public PermissionItem ReadDeleted { get; set; }
        public PermissionItem Delete { get; set; }

        public PermissionItem Ack { get; set; }

        /// <summary>
        /// Init only ever sets items to true, and rights absent from permission keep their current
        /// item. Calling it for several sources therefore accumulates grants, with the last
        /// granting call setting each right's source. For example, Read|Edit with node N sets Read
        /// and Edit to true with InheritId N.Id and leaves the rest unchanged.
        /// </summary>
        public void Init(EPermissionType permission, NodeCache node = null)
        {
            // With no node, the granted items get null InheritId and InheritName.
            var inheritId = node?.Id;
            string inheritName = node?.DisplayName;
            if (permission.HasFlag(EPermissionType.Read))
            {
                Read = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.Edit))
            {
                Edit = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.SetPermissions))
            {
                SetPermissions = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.Configure))
            {
                Configure = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.AddChild))
            {
                AddChild = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.DeleteChild))
            {
                DeleteChild = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true };
            }
            if (permission.HasFlag(EPermissionType.Delete))
            {
                Delete = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true }; ;
            }
            if (permission.HasFlag(EPermissionType.Ack))
            {
                Ack = new PermissionItem { InheritId = inheritId, InheritName = inheritName, Value = true }; ;
            }
        }
    }

    /// <summary>
    /// InheritId and InheritName are null when the right is not tied to a source node, which holds
    /// for every item the constructor creates.
    /// </summary>
    public class PermissionItem
    {
        public bool Value { get; set; }

        public Guid? InheritId { get; set; }
        public string InheritName { get; set; }
    }
}
