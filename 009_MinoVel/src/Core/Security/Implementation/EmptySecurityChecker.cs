/*
 * Implements ISecurityChecker so that nothing is ever refused. Every permission check returns true
 * whatever the object, access type or user. AssociateUser and DisassociateUser keep no state. Both
 * GetAllowed overloads hand back their input unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Core.Security.Implementation
{
    public class EmptySecurityChecker : ISecurityChecker
    {
        public bool IsPermitted(Guid obj, EPermissionType requestedAccess, Guid? userId)
        {
            return true;
        }

        public bool IsReadPermitted(Guid entId, Guid? userId = null)
        {
            return true;
        }

        public bool IsEditPermitted(NodeChange change, Guid? userId = null)
        {
            return true;
        }

        public bool IsWritePermitted(Guid propertyId, Guid? userId = null)
        {
            return true;
        }

        /// <summary>
        /// No user is stored, so later checks give the same answer whichever user was associated.
        /// </summary>
        public void AssociateUser(Guid userId)
        {
        }

        public void DisassociateUser()
        {
        }

        /// <summary>
        /// The same sequence object comes back rather than a filtered copy, so a null input is
        /// returned as null.
        /// </summary>
        public IEnumerable<T> GetAllowed<T>(IEnumerable<T> items) where T : SecuredAttributeContainer
        {
            return items;
        }

        public IEnumerable<NodeChange> GetAllowed(IEnumerable<NodeChange> source)
        {
            return source;
        }
    }
}
