/*
 * Exposes an edited item's inheritance flag, an ACL-changed flag and its access control entries,
 * each marked [DataMember] for serialization.
 */
using MinoVel.Entities.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public interface IHasAccessListResult
    {
        [DataMember]
        bool NoInherit { get; }

        [DataMember]
        bool AclChanged { get; }

        [DataMember]
        IEnumerable<AccessControlResult> AccessControlList { get; }

    }
}
