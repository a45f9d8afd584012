/*
 * Models a user group whose role is fixed at creation: each of the four factories returns a group
 * with exactly one role flag set. The flags have private setters, so outside code can only read
 * them. The group is exposed through IUserGroup by forwarding its Id, display name and
 * description.
 */
using MinoVel.Core.Common;
using System;

namespace MinoVel.Suppliers.Core.Security
{
    class UserGroup : NodeModel, MinoVel.Infrastructure.Security.IUserGroup
    {
        /// <summary>
        /// The other three flags keep their default of false.
        /// </summary>
        public static UserGroup CreateAdminGroup()
        {
            return new UserGroup() { AdminGroup = true };
        }

        public static UserGroup CreateGuestGroup()
        {
            return new UserGroup() { GuestGroup = true };
        }
        public static UserGroup CreateCommonGroup()
        {
            return new UserGroup() { CommonGroup = true };
        }
        public static UserGroup CreateNetworkGroup()
        {
            return new UserGroup() { NetworkGroup = true };
        }

        public bool AdminGroup
        {
            get;
            private set;
        }

        public bool GuestGroup
        {
            get;
            private set;
        }
        public bool CommonGroup
        {
            get;
            private set;
        }

        public bool NetworkGroup
        {
            get;
            private set;
        }

        /// <summary>
        /// Shows the group by its display name when it is converted to text.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayName;
        }

        #region IUserGroup Members


        /// <summary>
        /// This explicit implementation is reachable only through IUserGroup.
        /// </summary>
        Guid MinoVel.Infrastructure.Security.IUserGroup.Id
        {
            get { return this.Id; }
        }

        string MinoVel.Infrastructure.Security.IUserGroup.DisplayName
        {
            get { return this.DisplayName; }
        }

        string MinoVel.Infrastructure.Security.IUserGroup.Description
        {
            get { return this.Description; }
        }

        #endregion
    }
}
