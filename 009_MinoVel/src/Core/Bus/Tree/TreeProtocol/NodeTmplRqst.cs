/*
 * Tree request item holding GUIDs in TemplateIds, given either as a sequence or as a single value.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodeTmplRqst : TreeRequestItemBase
    {
        /// <summary>
        /// A single GUID becomes a one-element array.
        /// </summary>
        public NodeTmplRqst(Guid templateId, string id = null) : this(new[] {templateId}, id)
        {
        }
        
        public NodeTmplRqst(IEnumerable<Guid> templateIds, string id = null) : base(id)
        {
            TemplateIds = templateIds;
        }

        public IEnumerable<Guid> TemplateIds { get; private set; }
    }
}
