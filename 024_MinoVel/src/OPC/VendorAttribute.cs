/*
 * Supplies the vendor string written under the ProgID's OPC\Vendor key at registration; the
 * parameterless constructor leaves Vendor null.
 */
namespace MinoVel.OPC
{
    using System;

    [AttributeUsage(
        AttributeTargets.Class,
        Inherited = true,
        AllowMultiple = false)]
    public class VendorAttribute : Attribute
    {
        public VendorAttribute()
        {
        }

        public VendorAttribute(string vendor)
        {
            this.Vendor = vendor;
        }

        public string Vendor { get; private set; }
    }
}
