/*
 * A functional block entity that keeps its scalar fields as named attributes of the inherited
 * attribute container, and its aliases and tags as typed child items in the same container, so the
 * class declares no fields of its own. Each getter reads and each setter writes one attribute key
 * or item type through the base class. The string keys must therefore stay identical between a
 * getter and its setter.
 */
using MinoVel.Infrastructure.ObjectModel;
using System;
using System.Collections.Generic;

namespace MinoVel.Entities
{
    /// <summary>
    /// Функциональный блок.
    /// </summary>
    public class FunctionalBlock : AttributeContainer, IHasTags, IHasTemplateId
    {
        /// <summary>
        /// Id шаблона.
        /// </summary>
        public Guid? TemplateId
        {
            get
            {
                // The Guid type argument yields a nullable result, which matches the Guid?
                // property type; a null result means the block carries no template id.
                return base.GetAttrValue<Guid>("TemplateId");
            }
            set
            {
                base.SetAttrValue("TemplateId", value);
            }
        }

        /// <summary>
        /// Имя.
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
        /// .Net-dll
        /// </summary>
        public string DllContent
        {
            get
            {
                return base.GetAttrValue<string>("DllContent", null);
            }
            set
            {
                base.SetAttrValue("DllContent", value);
            }
        }

        /// <summary>
        /// Ключ, по которому идентифицируется dll-файл.
        /// </summary>
        public string DllKey
        {
            get
            {
                return base.GetAttrValue<string>("DllKey", null);
            }
            set
            {
                base.SetAttrValue("DllKey", value);
            }
        }

        /// <summary>
        /// Псевдонимы.
        /// </summary>
        public IEnumerable<FbAlias> Aliases
        {
            get
            {
                // Aliases and Tags are both read from the same inherited item storage and are
                // selected by their element type.
                return base.GetItemsOfType<FbAlias>();
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }

        /// <summary>
        /// Теги.
        /// </summary>
        public IEnumerable<Tag> Tags
        {
            get
            {
                return base.GetItemsOfType<Tag>();
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }
        public override string ToString()
        {
            // Returns Name as stored, which can be null when no Name attribute is set, since the
            // getter passes null as its fallback.
            return Name;
        }
    }
}
