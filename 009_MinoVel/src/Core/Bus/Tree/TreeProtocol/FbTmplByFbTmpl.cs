/*
 * Tree request item keyed by one GUID stored as TaskTmplId. A null id gets a generated one.
 */
using System;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class FbTmplByFbTmpl : TreeRequestItemBase
    {
        public FbTmplByFbTmpl(Guid taskTmplId, string id = null) : base(id)
        {
            TaskTmplId = taskTmplId;
        }

        public Guid TaskTmplId { get; private set; }
    }
}
