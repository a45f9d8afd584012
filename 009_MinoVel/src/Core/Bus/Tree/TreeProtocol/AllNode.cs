/*
 * Tree request item carrying only a content kind. Without an id, the base generates a GUID.
 */
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class AllNode : TreeRequestItemBase
    {
        public AllNode(ENodeContent nodeContent, string id = null)
            : base(id)
        {
            NodeContent = nodeContent;
        }
    }
}
