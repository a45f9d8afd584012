/*
 * Generic base for the typed containers. It holds the typed Value, guards later changes with the
 * changeable flag, and builds the object, string, equality and hash results from that Value.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Value
{
    public abstract class ValueContainer<T> : ValueContainer
    {
        public T Value { get; private set; }

        protected bool Equals(ValueContainer<T> other)
        {
            return EqualityComparer<T>.Default.Equals(this.Value, other.Value);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<T>.Default.GetHashCode(this.Value);
        }

        protected ValueContainer(T value, bool changeable = false)
            : base(changeable)
        {
            Value = value;
        }

        public void SetValue(T value)
        {
            // A read-only container refuses any change with InvalidOperationException, so the
            // constructor is the only place its Value is set.
            if (Changeable)
                Value = value;
            else throw new InvalidOperationException();
        }
        public override object GetObject()
        {
            return Value;
        }

        public override string GetString()
        {
            return Equals(Value, null) ? null : Value.ToString();
        }

        public override string ToString()
        {
            return @"Value = " + Value;
        }

        public override bool Equals(object obj)
        {
            // The comparison goes through object.Equals, so array values match only when both
            // containers hold the same array instance.
            if (obj is ValueContainer<T>)
                return Equals(Value, ((ValueContainer<T>)obj).Value);
            return false;
        }
    }
}
