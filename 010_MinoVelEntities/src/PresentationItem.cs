/*
 * A presentation: markup content with default and hidden flags, a template id and a display name,
 * all stored as attributes. Its presentation properties and tags are read through ProxyContList
 * wrappers over the inherited item list. AllowedRoles is the exception: it is kept in a private
 * field rather than in the attribute container, so code that works through the container's
 * attributes does not see it.
 */
using MinoVel.Infrastructure.ObjectModel;
using System;
using System.Collections.Generic;

namespace MinoVel.Entities
{
    /// <summary>
    /// Представление
    /// </summary>
    public class PresentationItem : SecuredAttributeContainer, IHasTags, IHasTemplateId
    {
        /// <summary>
        /// true - для шаблона представления по умолчанию.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                // IsDefault and IsHidden read through GetAttrValueOrDefault as plain bools, so an
                // unset flag does not read as null.
                return base.GetAttrValueOrDefault<bool>("IsDefault");
            }
            set
            {
                base.SetAttrValue("IsDefault", value);
            }
        }

        /// <summary>
        /// Разметка.
        /// </summary>
        public string Content
        {
            get
            {
                return base.GetAttrValue<string>("Content", null);
            }
            set
            {
                base.SetAttrValue("Content", value);
            }
        }

        /// <summary>
        /// true - если представление не выводится в списке доступных представлений, но может быть отображено по прямой ссылке (например, для меню).
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return base.GetAttrValueOrDefault<bool>("IsHidden");
            }
            set
            {
                base.SetAttrValue("IsHidden", value);
            }
        }
        /// <summary>
        /// Backing field for AllowedRoles; it lives outside the attribute storage used by every
        /// other property in this class.
        /// </summary>
        private string _allowedRoles;
        /// <summary>
        /// Разрешенные роли.
        /// </summary>
        public string AllowedRoles
        {
            get => _allowedRoles;
            set => _allowedRoles = value;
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
        /// Отображаемое имя.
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
        /// Свойства.
        /// </summary>
        public IEnumerable<PresentationProperty> Properties
        {
            get
            {
                // Properties and Tags wrap the inherited _innerItems in a ProxyContList typed to
                // the element instead of calling GetItemsOfType, while their setters still go
                // through SetItemsOfType.
                return new ProxyContList<PresentationProperty>(_innerItems);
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
                return new ProxyContList<Tag>(_innerItems);
            }
            set
            {
                base.SetItemsOfType(value);
            }
        }
        public override string ToString()
        {
            // Returns DisplayName, which is null when that attribute is absent.
            return DisplayName;
        }
    }
}
