/*
 * Describes one input or output parameter of a functional block as a set of named attributes:
 * template and property Guids, display and internal names, the data type name, a direction flag
 * and default value text. It implements IHasTemplateId through a nullable TemplateId.
 */
using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Функциональный блок чего-то....
    /// </summary>
    public class FbAlias : AttributeContainer, IHasTemplateId
    {
        /// <summary>
        /// Nullable to match IHasTemplateId.TemplateId, which is the interface member this property
        /// implements.
        /// </summary>
        public Guid? TemplateId
        {
            get { return GetAttrValue<Guid>("TemplateId"); }
            set { SetAttrValue("TemplateId", value); }
        }

        /// <summary>
        /// Имя - Имя в списке.
        /// </summary>
        public string Name
        {
            get { return GetAttrValue("Name", (string)null); }
            set { SetAttrValue("Name", value); }
        }
        
        /// <summary>
        /// NameInternal - внутреннее имя при разборе и выполнении.
        /// </summary>
        public string NameInternal
        {
            get { return GetAttrValue("NameInternal", (string)null); }
            set { SetAttrValue("NameInternal", value); }
        }


        /// <summary>
        /// DataType and DefaultValue are held as plain strings rather than typed values.
        /// </summary>
        public string DataType
        {
            get { return GetAttrValue("DataType", (string)null); }
            set { SetAttrValue("DataType", value); }
        }

        // Входной параметр или выходной
        public bool IsInput
        {
            get { return GetAttrValueOrDefault<bool>("IsInput"); }
            set { SetAttrValue("IsInput", value); }
        }
        
        public Guid? PropertyId
        {
            get { return GetAttrValue<Guid>("PropertyId"); }
            set { SetAttrValue("PropertyId", value); }
        }
        
        public string DefaultValue
        {
            get { return GetAttrValue("DefaultValue", (string)null); }
            set { SetAttrValue("DefaultValue", value); }
        }

        /// <summary>
        /// String conversion yields the name used in parsing and execution rather than the display
        /// Name.
        /// </summary>
        public override string ToString()
        {
            return NameInternal;
        }
    }
}
