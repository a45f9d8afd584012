/*
 * Client-side access control entries: for each group, an allowed set and a denied set of rights as
 * booleans. ToModel combines one set into EPermissionType flags.
 */
using MinoVel.Entities.Common;
using System;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class AccessControlResult
    {
        public PermissionResult Allow { get; set; }
        public PermissionResult Denied { get; set; }
        public Guid GroupId { get; set; }
    }

    public class PermissionResult
    {
        public bool Read { get; set; }
        public bool Edit { get; set; }
        public bool SetPermissions { get; set; }
        public bool Configure { get; set; }
        public bool AddChild { get; set; }
        public bool DeleteChild { get; set; }
        public bool ReadDeleted { get; set; }
        public bool Delete { get; set; }
        public bool Ack { get; set; }

        /// <summary>
        /// ORs in the matching flag for every right named in the expression that is true, using
        /// None for false ones. All false gives None, and Read plus Ack gives Read | Ack.
        /// </summary>
        public EPermissionType ToModel()
        {
            return (Read ? EPermissionType.Read : EPermissionType.None)
                | (Edit ? EPermissionType.Edit : EPermissionType.None)
                | (SetPermissions ? EPermissionType.SetPermissions : EPermissionType.None)
                | (Configure ? EPermissionType.Configure : EPermissionType.None)
                | (AddChild ? EPermissionType.AddChild : EPermissionType.None)
                | (DeleteChild ? EPermissionType.DeleteChild : EPermissionType.None)
                | (Delete ? EPermissionType.Delete : EPermissionType.None)
                | (Ack ? EPermissionType.Ack : EPermissionType.None);
        }
    }
}
