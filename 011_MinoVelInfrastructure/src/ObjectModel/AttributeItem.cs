/*
 * Holds a named attribute value tied to a source id, with its own id and a UTC timestamp that is
 * refreshed whenever the value is set. Equality and hashing compare the value, id, source id and
 * name, but ignore the update time, so two items that differ only in timestamp are equal. Cloning
 * copies all five fields through the full constructor.
 */
using System;

namespace MinoVel.Infrastructure.ObjectModel
{
    public class AttributeItem : IHasId, ICloneable
    {
        public AttributeItem (Guid id, Guid sourceId, string name, DateTime updateTime, string value)
		{
		    // An empty name also throws, reported as ArgumentNullException; a null value is
		    // accepted.
		    if(string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

			Id = id;
            SourceId = sourceId;
			Name = name;
            UpdateTime = updateTime;
            Value = value;
		}

		/// <summary>
		/// Creates a new id and stamps the current UTC time.
		/// </summary>
		public AttributeItem(Guid sourceId, string name, string value)
			:this(Guid.NewGuid(), sourceId, name, DateTime.UtcNow, value)
		{
		}

		public Guid Id { get; private set; }
        public Guid SourceId { get; private set; }
        public string Name { get; private set; }
        public DateTime UpdateTime { get; private set; }
		public string Value { get; private set; }

        public void SetValue(string value)
        {
            Value = value;
            UpdateTime = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return string.Format("{0}={1}", Name, (Value ?? "no value"));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((AttributeItem)obj);
        }

        protected bool Equals(AttributeItem other)
        {
            return 
                Equals(Value, other.Value) && 
                Id.Equals(other.Id) && 
                SourceId.Equals(other.SourceId) && 
                string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null Value or Name hashes as 0, in line with Equals treating two nulls as
                // equal.
                var hashCode = (Value != null ? Value.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Id.GetHashCode();
                hashCode = (hashCode * 397) ^ SourceId.GetHashCode();
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                return hashCode;
            }
        }

        public object Clone()
        {
            return CloneAttributeItem();
        }

        public AttributeItem CloneAttributeItem()
        {
            // Unlike the short constructor, this keeps the original Id and UpdateTime.
            return new AttributeItem(Id, SourceId, Name, UpdateTime, Value);
        }
    }
}
