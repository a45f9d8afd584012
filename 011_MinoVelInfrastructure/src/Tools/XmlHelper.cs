/*
 * Adds XmlNode extension methods that return null instead of throwing when the node, predicate,
 * attribute name or match is missing.
 */
using System;
using System.Xml;

namespace MinoVel.Infrastructure.Tools
{
    public static class XmlHelper
    {
        public static XmlNode FindChild(this XmlNode source, Predicate<XmlNode> predicate)
        {
            if(source == null || predicate == null) return null;
            // Only direct children are searched, in document order, and the first match wins.
            foreach(XmlNode child in source.ChildNodes)
            {
                if(child == null) continue;
                if(predicate(child)) return child;
            }
            return null;
        }

        public static string GetAttibuteValue(this XmlNode source, string attributeName)
        {
            // Attributes is null for nodes that are not elements, such as text nodes.
            if(source == null || source.Attributes == null ||
               string.IsNullOrEmpty(attributeName)) return null;
            var attribute = source.Attributes[attributeName];
            if(attribute == null) return null;
            return attribute.Value;
        }
    }
}
