/*
 * Builds tree-style models of nodes and their properties for a binding wizard. The node model
 * copies id, name, parent and tags, computes an icon url, and records whether the node has any
 * properties. The hierarchy overload also records whether the node has child items.
 */
using System;
using System.Collections.Generic;
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using System.Linq;

namespace MinoVel.Service.Models.ViewModels.Read
{
    public class WizardBindModel
    {
        public WizardBindModel(Node model)
        {
            Id = model.Id;
            DisplayName = model.DisplayName;
            ParentId = model.ParentId;
            // The icon url uses the node's template id, or its own id when it has no template.
            IconUrl = $"Tree/GetTreeNodeIcon?id={model.TemplateId ?? model.Id}";
            Tags = model.Tags;
            // Only the presence of properties is recorded; Properties, Description and IsThisNode
            // are not filled by this constructor.
            HasProperties = model.Properties.Any();
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Guid? ParentId { get; set; }
        public string IconUrl { get; set; }
        public bool IsThisNode { get; set; }
        public IEnumerable<WizardBindProperty> Properties { get; set; }
        public IEnumerable<Tag> Tags { get; set; }
        public bool HasItems { get; set; }
        public bool HasProperties { get; set; }

        public static WizardBindModel CreateReadViewModel(NodeHierarchy node)
        {
            return new WizardBindModel(node.Data)
            {
                HasItems = node.HasItems,

            };
        }

        public static WizardBindModel CreateReadViewModel(Node node)
        {
            // HasItems stays false on this path.
            return new WizardBindModel(node);
        }
    }

    public class WizardBindProperty
    {
        public WizardBindProperty(NodeProperty model)
        {
            Id = model.Id;
            DisplayName = model.DisplayName;
            // A property without a template gets Guid.Empty, and DataType holds the enum name as
            // text.
            TemplateId = model.TemplateId ?? Guid.Empty;
            DataType = model.DataType.ToString();
            Tags = model.Tags;
            NodeId = model.NodeId;
        }

        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public Guid TemplateId { get; set; }
        public string DataType { get; set; }
        public IEnumerable<Tag> Tags { get; set; }
        public Guid NodeId { get; set; }
    }

}
