/*
 * A model node: a secured attribute container whose display name, description, icon content,
 * parent id and template id are stored as named attributes. Its properties, tags, functional
 * blocks and presentations are typed child items in the inherited item storage. The node refers to
 * its parent only through the ParentId value, not through an object reference. Every accessor
 * delegates to the base class, and the node declares no fields of its own.
 */
using MinoVel.Infrastructure.ObjectModel;
using System;
using System.Collections.Generic;

namespace MinoVel.Entities
{
    /// <summary>
    /// Узел модели.
    /// </summary>
    public class Node : SecuredAttributeContainer, IHasTags
    {
        /// <summary>
        /// Отображаемое имя узла.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return base.GetAttrValue<string>("DisplayName", null);
            }
            set
            {
                base.SetAttrValue("DisplayName", value);
            }
        }

        /// <summary>
        /// Описание.
        /// </summary>
        public string Description
        {
            get
            {
                return base.GetAttrValue<string>("Description", null);
            }
            set
            {
                base.SetAttrValue("Description", value);
            }
        }

        /// <summary>
        /// Значок.
        /// </summary>
        public string IconContent
        {
            get
            {
                return base.GetAttrValue<string>("IconContent", null);
            }
            set
            {
                base.SetAttrValue("IconContent", value);
            }
        }

        /// <summary>
        /// Идентификатор родителя.
        /// </summary>
        public Guid? ParentId
        {
            get
            {
                // Nullable like TemplateId; a null result leaves the node without a parent id.
                return base.GetAttrValue<Guid>("ParentId");
            }
            set
            {
                base.SetAttrValue("ParentId", value);
            }
        }

        /// <summary>
        /// Идентификатор шаблона.
        /// </summary>
        public Guid? TemplateId
        {
            get
            {
                return base.GetAttrValue<Guid>("TemplateId");
            }
            set
            {
                base.SetAttrValue("TemplateId", value);
            }
        }

        /// <summary>
        /// Свойства.
        /// </summary>
        public IEnumerable<NodeProperty> Properties
        {
            get
            {
                return base.GetItemsOfType<NodeProperty>();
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

        /// <summary>
        /// Функциональный блок.
        /// </summary>
        public IEnumerable<FunctionalBlock> Tasks
        {
            get
            {
                // Tasks exposes the FunctionalBlock children, so search by the element type, not
                // the property name, when tracing where blocks are attached to a node.
                return base.GetItemsOfType<FunctionalBlock>();
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }

        /// <summary>
        /// Представления.
        /// </summary>
        public IEnumerable<PresentationItem> Presentations
        {
            get
            {
                return base.GetItemsOfType<PresentationItem>();
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }
        public override string ToString()
        {
            // Returns DisplayName, which can be null when that attribute is absent.
            return DisplayName;
        }
    }
}
