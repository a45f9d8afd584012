/*
 * Defines string tags for value kinds, each equal to its own constant name; as const fields, their
 * values are copied into calling code at compile time.
 */
namespace MinoVel.Infrastructure.Common
{
    public static class DataTypes
    {
        public const string Base64File = "Base64File";

        public const string Bool = "Bool";

        public const string Double = "Double";

        public const string DoubleArray = "DoubleArray";

        public const string Guid = "Guid";

        public const string Int = "Int";

        public const string IntArray = "IntArray";

        public const string String = "String";

        public const string Json = "Json";

        public const string DateTime = "DateTime";
    }
}
