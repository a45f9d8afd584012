/*
 * Holds a read-only snapshot of a node's id, display name, parent, template and tags. It is built
 * from a Node or through Json.NET's attributed constructor, and in both cases it copies the tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using Newtonsoft.Json;

namespace MinoVel.Infrastructure.Common
{
    public class NodeDescription : IHasTags
    {
        private readonly Guid _id;
        private readonly string _displayName;
        private readonly Guid? _parentId;
        private readonly Tag[] _tags;
        private readonly Guid? _templateId;

        public Guid Id
        {
            get { return _id; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public Guid? ParentId {
            get { return _parentId; }
        }

        public Guid? TemplateId
        {
            get { return _templateId; }
        }

        public IEnumerable<Tag> Tags
        {
            get { return _tags; }
        }

        /// <summary>
        /// Passes everything to the JSON constructor, so a description built from a Node copies its
        /// tags the same way.
        /// </summary>
        public NodeDescription(Node node)
            : this(node.Id, node.DisplayName, node.ParentId, node.TemplateId, node.Tags)
        {
        }

        /// <summary>
        /// Json.NET calls this constructor to fill the readonly fields. A null tags argument makes
        /// Select throw.
        /// </summary>
        [JsonConstructor]
        public NodeDescription(Guid id, string displayName, Guid? parentId, Guid? templateId, IEnumerable<Tag> tags)
        {
            _id = id;
            _displayName = displayName;
            _parentId = parentId;
            _templateId = templateId;
            // Rebuilds each tag with only its name and system flag, and points its SourceId at
            // this description's id, which was assigned above.
            _tags = tags.Select(t => new Tag(t.Name) {IsSystem = t.IsSystem, SourceId = _id}).ToArray();
        }

        public override string ToString()
        {
            return _displayName;
        }
    }
}
