/*
 * Turns an enum value into display text, using a non-empty Description attribute on its field and
 * falling back to the member name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Beldeno.Tools
{
    public static class EnumHelper
    {
        public static string GetEnumDisplayName(this Enum value)
        {
            var attribute = value.GetAttribute<DescriptionAttribute>();
            if (attribute == null || string.IsNullOrEmpty(attribute.Description))
            {
                return value.ToString();
            }

            return attribute.Description;
        }

        public static T GetAttribute<T>(this Enum value) where T : Attribute
        {
            var type = value.GetType();
            // Enum.GetName returns null for a value that matches no single named member, such as a
            // combined flags value, so the value should be a declared member.
            var memInfo = type.GetField(Enum.GetName(type, value));
            var attribute = memInfo.GetCustomAttributes(false).OfType<T>().SingleOrDefault();

            return attribute;
        }
    }
}
