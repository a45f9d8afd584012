namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    /// <summary>
    /// Only the base constructor runs, so Path stays null.
    /// </summary>
    public class NodeBranch : TreeRequestItemBase
    {
        public string Path { get; private set; }
    }
}
