/*
 * Tree request item with a content kind and a single GUID stored in TemplateId. The Id is
 * generated when none is given.
 */
using System;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodeByTmpl : TreeRequestItemBase
    {
        public NodeByTmpl(ENodeContent nodeContent, Guid templateId, string id = null) : base(id)
        {
            NodeContent = nodeContent;
            TemplateId = templateId;
        }
        
        public Guid TemplateId { get; private set; }
    }
}
