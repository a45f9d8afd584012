/*
 * Describes a list-valued presentation property: the string names of a node source and a property
 * source, the archive type, the relative type and an optional level range. Each is kept as a named
 * attribute through the inherited attribute accessors.
 */
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    public class DynamicListProp : DynObjProp
    {
        public string NodeSource
        {
            get { return GetAttrValue("NodeSource", (string)null); }
            set { SetAttrValueIfNotNull("NodeSource", value, null); }
        }

        public string PropertySource
        {
            get { return GetAttrValue("PropertySource", (string)null); }
            set { SetAttrValueIfNotNull("PropertySource", value, null); }
        }

        public EPropArchType PropType
        {
            // Falls back to Current when no enum value is read, which is the same value the setter
            // passes as its default.
            get { return GetAttrValueEnum<EPropArchType>("PropType") ?? EPropArchType.Current; }
            set { SetAttrValueIfNotNull("PropType", value, EPropArchType.Current); }
        }

        public ERelaitiveType RelaitiveType
        {
            // Follows the same pattern as PropType, with Self as both the read fallback and the
            // setter default.
            get { return GetAttrValueEnum<ERelaitiveType>("RelaitiveType") ?? ERelaitiveType.Self; }
            set { SetAttrValueIfNotNull("RelaitiveType", value, ERelaitiveType.Self); }
        }

        public int? MaxLevel
        {
            get { return GetAttrValue<int>("MaxLevel"); }
            set { SetAttrValueIfNotNull("MaxLevel", value, null); }
        }
        public int? MinLevel
        {
            get { return GetAttrValue<int>("MinLevel"); }
            set { SetAttrValueIfNotNull("MinLevel", value, null); }
        }
    }

    public enum ERelaitiveType
    {
        /// <summary>
        /// Сам
        /// </summary>
        Self = 0,
        /// <summary>
        /// Выше 1го
        /// </summary>
        Parent = 1,
    }
}
