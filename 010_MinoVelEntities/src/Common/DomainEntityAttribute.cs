/*
 * Property-only marker whose IsCollection flag defaults to false when left unset.
 */
using System;

namespace MinoVel.Entities.Common
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DomainEntityAttribute : Attribute
    {
        public bool IsCollection { get; set; }
    }
}
