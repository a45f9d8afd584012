/*
 * Models one node in a tree of secured entities, carrying its access-control units, permission
 * types and entity type plus links to a parent and children. The constructor is the only place the
 * identifier is set, and it rejects an empty Guid, so every node keeps a non-empty, fixed id.
 * Parent and child links are independent properties, so callers must keep both directions
 * consistent themselves.
 */
using MinoVel.Infrastructure.ObjectModel;
using System;
using System.Collections.Generic;

namespace MinoVel.Core.Security
{
    public class SecurityTreeItem
    {
        private ACU[] _acus;
        private Guid _id;
        private SecurityTreeItem _securityParent;
        private List<SecurityTreeItem> _securityChildren;
        private bool _inherited;
        private EPermissionType _avaiablePermissions;
        private string _entityType;

        /// <summary>
        /// Throws ArgumentException for Guid.Empty before anything is stored.
        /// </summary>
        public SecurityTreeItem( Guid id )
        {
            if ( id == Guid.Empty )
                throw new ArgumentException( "id is empty" );
            this.Id = id;
        }

        /// <summary>
        /// ACU список, привязанный сущности.
        /// </summary>
        public ACU[] ACUs
        {
            get
            {
                return _acus;
            }
            set
            {
                // Stores the caller's array reference, so later edits to that array show through
                // here.
                _acus = value;
            }
        }

        /// <summary>
        /// Идентификатор сущности.
        /// </summary>
        public Guid Id
        {
            get
            {
                return _id;
            }
            // Private, so Id changes only through the constructor after its empty check.
            private set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Родительская сущность.
        /// </summary>
        public SecurityTreeItem SecurityParent
        {
            get
            {
                return _securityParent;
            }
            set
            {
                // Does not add this node to the parent's SecurityChildren; callers must link both
                // sides.
                _securityParent = value;
            }
        }

        /// <summary>
        /// Дочерние сущности.
        /// </summary>
        public List<SecurityTreeItem> SecurityChildren
        {
            get
            {
                // Null until a list is assigned; no default list is created.
                return _securityChildren;
            }
            set
            {
                _securityChildren = value;
            }
        }

        /// <summary>
        /// Флаг наследования прав.
        /// </summary>
        public bool IsInherited
        {
            get
            {
                return _inherited;
            }
            set
            {
                // Only stored; nothing in this class combines parent ACUs based on it.
                _inherited = value;
            }
        }

        /// <summary>
        /// Доступные типы прав данного объекта.
        /// </summary>
        public EPermissionType AvailablePermissions
        {
            get
            {
                return _avaiablePermissions;
            }
            set
            {
                // Stored unchecked; defaults to the enum's zero value until set.
                _avaiablePermissions = value;
            }
        }

        /// <summary>
        /// Тип сущности. Entity_Type.ASMX_Name.
        /// </summary>
        public string EntityType
        {
            get
            {
                return _entityType;
            }
            set
            {
                // Null until assigned.
                _entityType = value;
            }
        }
    }
}
