/*
 * Property-only marker, allowed once per property; PresentationProperty puts it on its
 * attribute-backed properties.
 */
using System;

namespace MinoVel.Entities.Common
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class NotMappedAttribute : Attribute
    {
    }
}
