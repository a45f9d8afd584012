/*
 * Holds a name, update time and string value taken from an AttributeItem; Create copies the item's
 * StringVal as Value and fails on a null item.
 */
using MinoVel.Entities.Common;
using System;
using System.Web;

namespace MinoVel.Service.Models.Cache
{
    public class AttributeCache
    {
        public string Name { get; set; }

        public DateTime UpdateTime { get; set; }

        public string Value { get; set; }
        
        public static AttributeCache Create(AttributeItem attribute)
        {
            return new AttributeCache()
            {
                Name = attribute.Name,
                UpdateTime = attribute.UpdateTime,
                Value = attribute.StringVal
            };
        }
    }
}
