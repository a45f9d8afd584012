/*
 * Holds a read-only snapshot of a node's id, display name, parent id, template id and tags. It is
 * built from a Node, or rebuilt by Json.NET through the marked constructor; NodeDescriptionHelper
 * makes one from a node and returns null for a null node.
 */
using Newtonsoft.Json;
using MinoVel.Entities.Main;
using MinoVel.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Сжатое представление узла, используемое для хранения в кэше узла 
    /// </summary>
    public class NodeDescription : IHasTags, IHasId
    {
        private readonly Guid _id;
        private readonly string _displayName;
        private readonly Guid? _parentId;
        private readonly Guid? _templateId;
        private readonly Tag[] _tags;

        public Guid Id
        {
            get { return _id; }
        }

        /// <summary>
        /// CreationTime is the only settable member; neither constructor assigns it, so it stays
        /// default(DateTime) until it is set.
        /// </summary>
        public DateTime CreationTime { get; set; }
        
        public string DisplayName
        {
            get { return _displayName; }
        }

        public Guid? ParentId
        {
            get { return _parentId; }
        }
        
        public Guid? TemplateId
        {
            get { return _templateId; }
        }

        public IEnumerable<Tag> Tags
        {
            get { return _tags; }
            // Tags cannot be replaced after construction; assigning them throws.
            set { throw new NotSupportedException(); }
        }

        public NodeDescription(Node node)
            : this(node.Id, node.DisplayName, node.ParentId, node.TemplateId, node.Tags)
        {
        }

        [JsonConstructor]
        public NodeDescription(Guid id, string displayName, Guid? parentId, Guid? templateId, IEnumerable<Tag> tags)
        {
            _id = id;
            _displayName = displayName;
            _parentId = parentId;
            _templateId = templateId;
            // Tags are rebuilt rather than shared: each copy keeps only Name and IsSystem and gets
            // its SourceId set to this description's id; a null tag list stays null.
            _tags = tags != null ? tags.Select(t => new Tag(t.Name) { IsSystem = t.IsSystem, SourceId = _id}).ToArray() : null;
        }

        public override string ToString()
        {
            return _displayName;
        }
    }

    public static class NodeDescriptionHelper
    {
        public static NodeDescription ToDescription(this Node node)
        {
            if (node == null)
                return null;

            return new NodeDescription(node);
        }
    }
}
