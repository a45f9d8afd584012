/*
 * Abstract base for a security principal, holding a settable name and Guid identifier alongside
 * permission and security-parent lookup methods declared for every subclass.
 */
using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Core.Security
{
    public abstract class SecurityPrincipal
    {
        public string Name { get; set; }

        /// <summary>
        /// No check against Guid.Empty here, unlike the SecurityTreeItem constructor.
        /// </summary>
        public Guid Id { get; set; }

        public EPermissionType GetActualPermissions( MinoVel.Infrastructure.ObjectModel.SecuredAttributeContainer obj )
        {
			throw new NotImplementedException( "GetActualPermissions" );
        }

        public SecurityPrincipal[] GetSecurityParents()
        {
			throw new NotImplementedException( "GetSecurityParents" );
        }
    }
}
