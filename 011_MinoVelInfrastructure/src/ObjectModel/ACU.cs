/*
 * Typed properties over three stored attributes: allowed and denied permission flags, parsed as
 * unsigned numbers and cast to EPermissionType, and an optional user Guid. Reading Allowed or
 * Denied before it is set throws, because the nullable result has no value.
 */
using System;

namespace MinoVel.Infrastructure.ObjectModel
{
    public class ACU : AttributeContainer
    {
        public EPermissionType Allowed
        {
            get { return (EPermissionType)GetAttrValue<uint>("Allowed").Value; }
            set { SetAttrValue("Allowed", value); }
        }
        public EPermissionType Denied
        {
            get { return (EPermissionType)GetAttrValue<uint>("Denied").Value; }
            set { SetAttrValue("Denied", value); }
        }

        public Guid? UserId
        {
            get { return GetAttrValue<Guid>("UserId"); }
            set { SetAttrValue("UserId", value); }
        }
    }
}
