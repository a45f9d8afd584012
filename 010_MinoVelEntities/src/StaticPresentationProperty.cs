using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    /// <summary>
    /// Отличается от DinamycProperty только уже существующим PropertyId (привязкой к предприятию)
    /// </summary>
    public class StaticPresentationProperty : PresentationProperty
    {
        /// <summary>
        /// Id свойства (обязательное) по которым можно его найти в структуре
        /// а также показать данные из архива.
        /// </summary>
        public Guid PropertyId
        {
            get { return GetAttrValueOrDefault<Guid>("PropertyId"); }
            set { SetAttrValue("PropertyId", value); }
        }

        public EPropArchType PropType
        {
            get { return GetAttrValueEnum<EPropArchType>("PropType") ?? EPropArchType.Current; }
            set { SetAttrValue("PropType", value); }
        }

        /// <summary>
        /// Two presentation properties are equal when they point to the same PropertyId, so
        /// duplicates of one property collapse in sets.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            var propertyTrend = obj as StaticPresentationProperty;
            if (propertyTrend == null)
                return false;
            if (propertyTrend.PropertyId == PropertyId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Must use the same field as Equals to keep hash-based collections consistent.
            return PropertyId.GetHashCode();
        }
    }
}
