/*
 * An alias entry of a node task, linked to the task through NodeTaskId and optionally to a
 * property through PropertyId, describing a named, typed value with an input flag and a default
 * value.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Entities.Templates
{
    public class NodeTaskAliasTemplate : BaseEntity, IHasAttributes, ITemplateElement
    {
        [DomainEntity] public IEnumerable<AttributeItem> Attributes { get; set; }

        public Guid? TemplateId { get; set; }
        [ParentLink] public Guid NodeTaskId { get; set; }
        public Guid? PropertyId { get; set; }
        [TemplatedProp] public string NetVarNames { get; set; }

        [TemplatedProp] public string DisplayName { get; set; }
        [TemplatedProp] public string Description { get; set; }
        [TemplatedProp] public string NameInternal { get; set; }
        [TemplatedProp] public EDataType DataType { get; set; }

        /// <summary>
        /// DefaultValue is the only member here given an explicit update mode, OneTime.
        /// </summary>
        [TemplatedProp(UpdateMode = EUpdateValueMode.OneTime)]
        public string DefaultValue { get; set; }

        [TemplatedProp] public bool IsInput { get; set; }

        public bool IsTemplatedLink { get; set; }

        /// <summary>
        /// Prefers DisplayName and uses NameInternal only when DisplayName is null.
        /// </summary>
        public override string ToString()
        {
            return DisplayName ?? NameInternal;
        }
    }
}
