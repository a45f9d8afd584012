/*
 * Single-valued counterpart to DynamicListProp: it picks one node and one of its properties by
 * Guid, plus the archive type, and stores them as attributes. Unlike the list variant, its setters
 * call SetAttrValue with no default argument.
 */
using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    public class DynamicSingleProp : DynObjProp
    {
        public Guid NodeId
        {
            get { return GetAttrValueOrDefault<Guid>("NodeId"); }
            set { SetAttrValue("NodeId", value); }
        }

        public Guid NodePropertyId
        {
            get { return GetAttrValueOrDefault<Guid>("NodePropertyId"); }
            set { SetAttrValue("NodePropertyId", value); }
        }

        public EPropArchType PropType
        {
            get { return GetAttrValueEnum<EPropArchType>("PropType") ?? EPropArchType.Current; }
            set { SetAttrValue("PropType", value); }
        }
    }
}
