/*
 * XmlNode helpers that return null instead of throwing for missing input, children or attributes.
 */
using System;
using System.Xml;

namespace MinoVel.Infrastructure.Tools
{
    public static class XmlHelper
    {
        public static XmlNode FindChild(this XmlNode source, Predicate<XmlNode> predicate)
        {
            if (source == null || predicate == null)
            {
                return null;
            }

            // Only direct children are searched, not deeper descendants, and the first match wins.
            foreach (XmlNode child in source.ChildNodes)
            {
                if (child == null)
                {
                    continue;
                }

                if (predicate(child))
                {
                    return child;
                }
            }

            return null;
        }

        public static string GetAttibuteValue(this XmlNode source, string attributeName)
        {
            // Attributes is null for non-element nodes such as text nodes, hence the extra check.
            if (source == null || source.Attributes == null || string.IsNullOrEmpty(attributeName))
                return null;

            var attr = source.Attributes[attributeName];

            if (attr == null)
                return null;

            return attr.Value;
        }
    }
}
