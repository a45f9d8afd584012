/*
 * Holds one name-value pair of a template element, with the value kept as a string, linked to its
 * owner through SourceId and optionally to a template through TemplateId. SetValue turns any
 * object into text with TypeHelper.ValToString and stamps UpdateTime. Equality compares value,
 * owner, name, template id and update time; the hash uses only value, owner and name, so equal
 * objects still hash alike.
 */
using System;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Entities.Templates
{
    /// <summary>
    /// Класс, представляющий собой вспомогательные данные элемента дерева в виде "Имя-Значение"
    /// </summary>
    public class AttributeTemplate : BaseEntity, ITemplateElement
    {
        public AttributeTemplate()
        {
        }

        /// <summary>
        /// Создаёт произвольный атрибут с заданными параемтрами
        /// </summary>
        public AttributeTemplate(Guid id, string name, string value)
        {
            // Only Id, Name and StringVal are set here; SourceId, TemplateId and UpdateTime keep
            // their defaults.
            Id = id;
            Name = name;
            StringVal = value;
        }

        /// <summary>
        /// Идентификатор элемента дерева, к которому относится данный атрибут
        /// </summary>
        [ParentLink]
        public Guid SourceId { get; set; }

        /// <summary>
        /// ID шаблона
        /// </summary>
        public Guid? TemplateId { get; set; }

        /// <summary>
        /// Имя атрибута
        /// </summary>
        [TemplatedProp]
        public string Name { get; set; }

        /// <summary>
        /// Дата последнего обновления атрибута 
        /// </summary>
        [TemplatedProp]
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// Значение атрибута, представленное в виде строки
        /// </summary>
        [TemplatedProp]
        public string StringVal { get; set; }

        public override string ToString()
        {
            // A null value prints as text, e.g. Name "Mode" with no value gives "Mode=no value".
            return $"{Name}={StringVal ?? "no value"}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((AttributeTemplate)obj);
        }
        protected bool Equals(AttributeTemplate other)
        {
            return
                Equals(StringVal, other.StringVal) &&
                SourceId.Equals(other.SourceId) &&
                string.Equals(Name, other.Name) &&
                TemplateId == other.TemplateId &&
                UpdateTime == other.UpdateTime;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (StringVal?.GetHashCode() ?? 0);
                // Multiplying by 397 mixes the fields; unchecked makes overflow wrap even under
                // checked arithmetic.
                hashCode = (hashCode * 397) ^ SourceId.GetHashCode();
                hashCode = (hashCode * 397) ^ (Name?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public override object Clone()
        {
            return CloneAttributeItem();
        }
          
        public AttributeTemplate CloneAttributeItem()
        {
            // The copy carries Id, Name, SourceId, StringVal, TemplateId and UpdateTime; other
            // members, such as CreationTime, stay at their defaults.
            return new AttributeTemplate()
            {
                Id = this.Id,
                Name = this.Name,
                SourceId = this.SourceId,
                StringVal = this.StringVal,
                TemplateId = this.TemplateId,
                UpdateTime = this.UpdateTime
            };
        }

        public void SetValue(object value)
        {
            // UpdateTime is refreshed on every call, even when the new string equals the old one.
            string strVal = TypeHelper.ValToString(value);
            StringVal = strVal;
            UpdateTime = DateTime.UtcNow;
        }
    }
}
