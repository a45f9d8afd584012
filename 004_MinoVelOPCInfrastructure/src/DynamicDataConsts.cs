/*
 * String constants for dynamic-data key names; ValueUpdates and WrittenValues share one value.
 */
namespace MinoVel.OPC.Infrastructure
{
    public class DynamicDataConsts
    {
        public const string Structure = "Properties";
        public const string ValueUpdates = "PropertyValues";
        public const string WrittenValues = "PropertyValues";
        public const string IDList = "IDList";
        
    }
}
