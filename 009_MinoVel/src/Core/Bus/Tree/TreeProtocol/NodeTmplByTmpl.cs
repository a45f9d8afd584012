/*
 * Tree request item carrying one GUID as TemplateInstanceId. Omitting the id makes the base
 * generate one.
 */
using System;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodeTmplByTmpl : TreeRequestItemBase
    {
        public NodeTmplByTmpl(Guid templateInstanceId, string id = null) : base(id)
        {
            TemplateInstanceId = templateInstanceId;
        }

        public Guid TemplateInstanceId { get; private set; }
    }
}
