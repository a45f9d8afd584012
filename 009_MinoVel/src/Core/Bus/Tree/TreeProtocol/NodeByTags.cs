/*
 * Tree request item that selects by tags. It also sets the base's Branch flag and content kind.
 */
using System.Collections.Generic;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodeByTags : TreeRequestItemBase
    {
        public NodeByTags(bool branch, ENodeContent content, IEnumerable<string> tags, string id = null)
            : base(id)
        {
            Tags = tags;
            Branch = branch;
            NodeContent = content;
        }
        /// <summary>
        /// The params form always ends up with a generated Id, since it passes null for id.
        /// </summary>
        public NodeByTags(bool branch, ENodeContent content, params string[] tags)
            : this(branch, content, tags, null)
        {
        }
        public IEnumerable<string> Tags { get; private set; }
    }
}
