/*
 * Adds access-control entries, stored as ACU child containers, plus a NoInherit flag that reads as
 * false when it is missing or unparsable. AvailablePermissions is None here and is virtual for
 * derived types.
 */
namespace MinoVel.Infrastructure.ObjectModel
{
    public class SecuredAttributeContainer : AttributeContainer
    {
        public System.Collections.Generic.IEnumerable<ACU> ACUs
        {
            get { return GetItemsOfType<ACU>(); }
            set { SetItemsOfType(value); }
        }



        public bool NoInherit
        {
            get
            {
                var v = GetAttrValue<bool>("NoInherit");
                return v != null && v.Value;
            }
            set { SetAttrValue("NoInherit", value); }
        }

        public virtual EPermissionType AvailablePermissions
        {
            get { return EPermissionType.None; }
        }
    }
}
