/*
 * Holds one named text value owned by another entity through SourceId, and records when that value
 * last changed. Values enter through SetValue, which turns them into text and moves UpdateTime
 * only on a real change. Equals compares content, including UpdateTime. AttributeItemComparer
 * instead treats items with the same owner and name as one item, whatever their value.
 */
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace MinoVel.Entities.Common
{
    public class AttributeItem : BaseEntity, IHasTemplateId
    {
        public AttributeItem()
        {
            UpdateTime = DateTime.UtcNow;
        }
        /// <summary>
        /// Marked as a parent link, so BaseEntity.Copy with a parent id rewrites this to the new
        /// owner's id.
        /// </summary>
        [ParentLink]
        public Guid SourceId { get; set; }
        public Guid? TemplateId { get; set; }
        [TemplatedProp]
        public string Name { get; set; }
        public DateTime UpdateTime { get; set; }
        private string _stringVal;
        [TemplatedProp]
        public string StringVal
        {
            get => _stringVal;
            set
            {
                _stringVal = value;
            }
        }

        public override string ToString()
        {
            // A null value prints as, for example, "Unit=no value".
            return $"{Name}={StringVal ?? "no value"}";
        }

        #region AttributeItem equality
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check makes an instance unequal to a subclass instance holding the
            // same values.
            return obj.GetType() == GetType() && Equals((AttributeItem)obj);
        }

        protected bool Equals(AttributeItem other)
        {
            // Id and CreationTime are ignored, so items with different Ids but the same owner,
            // name, template, value and update time are equal.
            return Equals(StringVal, other.StringVal) && SourceId.Equals(other.SourceId) && string.Equals(Name, other.Name) && TemplateId == other.TemplateId && UpdateTime == other.UpdateTime;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Only fields that Equals also compares feed the hash, so equal items hash alike;
                // leaving out TemplateId and UpdateTime only adds collisions.
                var hashCode = StringVal != null ? StringVal.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ SourceId.GetHashCode();
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                return hashCode;
            }
        }
        #endregion

        public override object Clone()
        {
            return CloneAttributeItem();
        }
        public AttributeItem CloneAttributeItem()
        {
            // CreationTime is not copied: the copy gets the current UTC time from the BaseEntity
            // constructor, while UpdateTime is carried over.
            return new AttributeItem() 
            { Id = Id, 
                Name = Name, 
                SourceId = SourceId, 
                StringVal = StringVal, 
                TemplateId = TemplateId, 
                UpdateTime = UpdateTime 
            };
        }

        /// <summary>
        /// Returns true only when the text form differs. Example: with StringVal "5", if
        /// ValToString renders 5 as "5", SetValue(5) changes nothing, keeps UpdateTime and returns
        /// false.
        /// </summary>
        public bool SetValue(object value)
        {
            var newVal = value.ValToString();
            if (StringVal != newVal)
            {
                StringVal = newVal;
                UpdateTime = DateTime.UtcNow;
                return true;
            }
            return false;
        }


    }
    public class AttributeItemComparer : IEqualityComparer<AttributeItem>
    {
        public bool Equals(AttributeItem x, AttributeItem y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
            {
                return true;
            }
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }
            // Identity is owner plus name and ignores the value, so "Unit=m" and "Unit=km" under
            // one SourceId count as the same item.
            return x.SourceId == y.SourceId && x.Name == y.Name;
        }
        public int GetHashCode(AttributeItem obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return 0;
            }

            return obj.SourceId.GetHashCode() * 397 ^ (obj.Name != null ? obj.Name.GetHashCode() : 0);

        }
    }
}
