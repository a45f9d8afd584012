using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    /// <summary>
    /// Request for the branch under a hierarchy path, with the given content kind.
    /// </summary>
    public class NodeBranch : TreeRequestItemBase
    {
        public NodeBranch(string path, ENodeContent nodeContent, string id = null)
            : base(id)
        {
            Path = path;
            NodeContent = nodeContent;
        }

        public string Path { get; private set; }
    }
}
