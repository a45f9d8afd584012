/*
 * Marks the owner-id property that BaseEntity.Copy sets to the new parent id.
 */
using System;

namespace MinoVel.Entities.Common
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ParentLinkAttribute : Attribute
    {
    }
}
