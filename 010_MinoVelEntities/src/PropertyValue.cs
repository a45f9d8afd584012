/*
 * An immutable reading of a property: a string value, creation time, update time, quality and the
 * id of the owning property. Every constructor either chains to the five-argument one or sets the
 * same five members directly, and all setters are private, so a value cannot change after
 * construction. The convenience constructors and the implicit conversions from string, int, double
 * and long fill in UtcNow for the times, GOOD for the quality and Guid.Empty for the id. Equality
 * and hashing ignore UpdateTime.
 */
using System;

namespace MinoVel.Entities
{
    public class PropertyValue
    {
        public PropertyValue() : this(null, DateTime.UtcNow, Quality.GOOD, Guid.Empty, DateTime.UtcNow) {}
        public PropertyValue(string value) : this(value, DateTime.UtcNow, Quality.GOOD, Guid.Empty, DateTime.UtcNow) {}
        public PropertyValue(object value, Guid propertyId) : this(GetValue(value), DateTime.UtcNow, Quality.GOOD, propertyId, DateTime.UtcNow) {}
        public PropertyValue(object value, DateTime creationTime, Quality quality) : this(GetValue(value), creationTime, quality, Guid.Empty, DateTime.UtcNow) { }
        public PropertyValue(object value, DateTime creationTime, Quality quality, Guid propertyId) : this(GetValue(value), creationTime, quality, propertyId, DateTime.UtcNow) { }
        /// <summary>
        /// Copies the value, creation time, quality and id of source but stamps a fresh UpdateTime;
        /// source must not be null.
        /// </summary>
        public PropertyValue(PropertyValue source) : this(source.Value, source.CreationTime, source.Quality, source.PropertyId, DateTime.UtcNow) {}
        public PropertyValue(string value, DateTime creationTime, Quality quality, Guid propertyId, DateTime updateTime)
        {
            CreationTime = creationTime;
            UpdateTime = updateTime;
            Quality = quality;
            Value = value;
            PropertyId = propertyId;
        }

        public PropertyValue(string value, long creationTimeTicks, Quality quality, Guid propertyId, long updateTimeTicks)
        {
            // new DateTime(long) yields DateTimeKind.Unspecified, unlike the UtcNow-based
            // constructors.
            CreationTime = new DateTime(creationTimeTicks);
            UpdateTime = new DateTime(updateTimeTicks);
            Quality = quality;
            Value = value;
            PropertyId = propertyId;
        }



        private Guid _PropertyId;
        public Guid PropertyId
        {
            get { return _PropertyId; }
            private set { _PropertyId = value; }
        }

        private String _Value;
        public String Value
        {
            get { return _Value; }
            private set { _Value = value; }
        }

        /// <summary>
        /// Unwraps a nested PropertyValue to its string. For example, new PropertyValue(pv, id)
        /// takes pv.Value rather than pv's ToString text "Value = ...". Any other object uses its
        /// own ToString.
        /// </summary>
        private static string GetValue(object valObj)
        {
            if (valObj == null) return null;
            var v = valObj as PropertyValue;
            if (v != null) return v.Value;
            return valObj.ToString();
        }

        private DateTime _CreationTime;
        public DateTime CreationTime
        {
            get { return _CreationTime; }
            private set { _CreationTime = value; }
        }

        private DateTime _UpdateTime;
        public DateTime UpdateTime
        {
            get { return _UpdateTime; }
            private set { _UpdateTime = value; }
        }

        private Quality _Quality;
        public Quality Quality
        {
            get { return _Quality; }
            private set { _Quality = value; }
        }

        public static implicit operator PropertyValue(string value)
        {
            return new PropertyValue(value);
        }

        public static implicit operator PropertyValue(int value)
        {
            return new PropertyValue(value.ToString());
        }

        public static implicit operator PropertyValue(double value)
        {
            // double.ToString uses the current culture, so 1.5 becomes "1.5" or "1,5" depending on
            // the thread's culture.
            return new PropertyValue(value.ToString());
        }

        public static implicit operator PropertyValue(Int64 value)
        {
            return new PropertyValue(value.ToString());
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            PropertyValue tuple = obj as PropertyValue;
            if (tuple == null) return false;
            // UpdateTime is not compared, so two readings that differ only in update time are
            // equal.
            return PropertyId == tuple.PropertyId && Value == tuple.Value && CreationTime == tuple.CreationTime && Quality == tuple.Quality;
        }

        public override int GetHashCode()
        {
            // Sums the same four fields that Equals compares, so equal values hash alike; in the
            // default unchecked context the sum wraps on overflow, and a null Value adds nothing.
            int hash = PropertyId.GetHashCode() + CreationTime.GetHashCode() + Quality.GetHashCode();
            if (Value != null)
            {
                hash += Value.GetHashCode();
            }
            return hash;
        }

        public override string ToString()
        {
            return "Value = " + Value;
        }
    }
}
