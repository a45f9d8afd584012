using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Base for presentation properties whose value is parsed from a tag inside a named object;
    /// subclasses add where the node and property come from.
    /// </summary>
    public abstract class DynObjProp : PresentationProperty
    {
        // Имя объекта, в котором парсится Tag, на уровне "стрелочек".(<'Предприятие'.'цех1'.'Началось'.'Tag'>)
        public string AliasObjectName
        {
            // The attribute key is "ObjectName", not the property name, so stored data keeps using
            // that key.
            get { return GetAttrValue("ObjectName", (string)null); }
            set { SetAttrValue("ObjectName", value); }
        }
    }
}
