/*
 * Tree request item carrying one GUID as PresTmplId. Omitting the id yields a generated GUID.
 */
using System;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodeTmplByPresTmpl : TreeRequestItemBase
    {
        public NodeTmplByPresTmpl(Guid presTmplId, string id = null) : base(id)
        {
            PresTmplId = presTmplId;
        }

        public Guid PresTmplId { get; private set; }
    }
}
