/*
 * Two data holders: a description with a display name, template id and alias list, and the alias
 * record, which names a property, object and FbName.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class FbDescription
    {
        public string DisplayName { get; set; }
        public Guid TemplateId { get; set; }
        public IEnumerable<FbAliasDesc> Aliases { get; set; }
    }

    public class FbAliasDesc
    {
        public string Name { get; set; }
        public string PropertyName { get; set; }
        public string ObjectName { get; set; }
        public string FbName { get; set; }
        public string NetVarNames { get; set; }
        /// <summary>
        /// Typed as object, so it can hold any value.
        /// </summary>
        public object DefaultValue { get; set; }
    }

}
