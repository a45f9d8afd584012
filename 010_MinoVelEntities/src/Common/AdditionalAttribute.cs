/*
 * Marker attribute with no members; without AttributeUsage it applies to any target.
 */
using System;

namespace MinoVel.Entities.Common
{
    public class AdditionalAttribute: Attribute
    {
    }
}
