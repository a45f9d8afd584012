/*
 * Contract for entities with an access control list and a NoInherit flag; AvailablePermissions is
 * read-only, and NodePresentation returns Read for it.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasAccessList: IHasId
    {
        IEnumerable<AccessControlRecord> AccessControlList { get; set; }
        bool NoInherit { get; set; }
        EPermissionType AvailablePermissions { get; }
    }
}
