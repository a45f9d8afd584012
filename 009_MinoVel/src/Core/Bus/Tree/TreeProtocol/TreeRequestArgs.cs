/*
 * Asynchronous tree request: a batch of request items whose answer arrives as one TreeResponse
 * through Task. The caller chooses the completion strategy. Only the first constructor lets a
 * token cancel the task.
 */
using System.Collections.Generic;
using System.Threading;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class TreeRequestArgs : AsyncRequest<TreeResponse>
    {
        public TreeRequestArgs(IEnumerable<TreeRequestItemBase> items, CancellationToken cancellationToken, SetResponseStrategy setResponseStrategy) 
            : base(cancellationToken, setResponseStrategy)
        {
            Items = items;
        }

        public TreeRequestArgs(IEnumerable<TreeRequestItemBase> items, SetResponseStrategy setResponseStrategy)
            : base(null, setResponseStrategy)
        {
            Items = items;
        }

        public IEnumerable<TreeRequestItemBase> Items { get; private set; }
    }
}
