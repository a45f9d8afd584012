/*
 * A template alias entry: a named, typed slot with a default value and an input flag, owned
 * through ParentId by the enclosing block template and carrying its own attribute list.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Entities.Templates
{
    public class FbAliasTemplate : BaseEntity, IHasAttributes, ITemplateElement
    {
        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid ParentId { get; set; }
        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public string NameInternal { get; set; }
        [TemplatedProp] public EDataType DataType { get; set; }
        [TemplatedProp] public string DefaultValue { get; set; }
        [TemplatedProp] public bool IsInput { get; set; }
        public Guid? ConnectorId { get; set; }
        [TemplatedProp] public int VisualOrder { get; set; }

        /// <summary>
        /// Falls back to NameInternal only when DisplayName is null; an empty DisplayName is
        /// returned as it is.
        /// </summary>
        public override string ToString()
        {
            return DisplayName ?? NameInternal;
        }
    }
}
