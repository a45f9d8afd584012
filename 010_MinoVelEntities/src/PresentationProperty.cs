/*
 * Abstract base for presentation properties. Name and TemplateId live as attributes of the
 * inherited container, and ToString returns the Name, so derived types get a named,
 * template-linked entry without declaring fields.
 */
using MinoVel.Infrastructure.ObjectModel;
using System;

namespace MinoVel.Entities
{
    /// <summary>
    /// Представляет свойство представления/шаблона представления.
    /// </summary>
    public abstract class PresentationProperty : AttributeContainer, IHasTemplateId
    {
        /// <summary>
        /// Имя свойства.
        /// </summary>
        public string Name
        {
            get
            {
                return base.GetAttrValue<string>("Name", null);
            }
            set
            {
                base.SetAttrValue("Name", value);
            }
        }

        /// <summary>
        /// Идентификатор шаблона.
        /// </summary>
        public Guid? TemplateId
        {
            get
            {
                // Nullable Guid, as in the other template-linked entities.
                return base.GetAttrValue<Guid>("TemplateId");
            }
            set
            {
                base.SetAttrValue("TemplateId", value);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
