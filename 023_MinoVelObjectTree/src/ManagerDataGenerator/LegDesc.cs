/*
 * Plain record with public fields; every member except IsInput is a string.
 */
namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class LegDesc
    {
        public bool IsInput;
        public string Name;
        public string DefValue;
        public string DataType;
        public string AllowedTypes;
        public string NetVarNames;
    }
}
