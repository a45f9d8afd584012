/*
 * Holds the client's edit result for one node together with its nested inner nodes, which form a
 * tree through Items. The search methods walk that tree depth-first, checking the current node
 * before its children in list order, and return the first match or null. GetInnerItems flattens
 * the same tree in the same order. Any of the collections may be null, and every walker treats
 * null as empty.
 */
namespace MinoVel.Service.Models.ViewModels.Edit
{
    using MinoVel.Core.Common;
    using MinoVel.Entities.Interfaces;
    using MinoVel.Entities.Main;
    using MinoVel.Entities.Templates;
    using MinoVel.Infrastructure;
    using MinoVel.Infrastructure.Security;
    using MinoVel.Service.ViewModels.Edit;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class InnerNodeEditResult : NodeEditModel, INodeEditResult, IHasAccessListResult
    {
        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsEdited { get; set; }

        public bool IsTmplEdited { get; set; }

        public bool TemplateReplaced { get; set; }

        public IEnumerable<PropEditResult> Properties { get; set; }

        public IEnumerable<PresEditResult> Presentations { get; set; }

        public IEnumerable<InnerNodeEditResult> Items { get; set; }

        public IEnumerable<TagEditResult> Tags { get; set; }

        public IEnumerable<TagEditResult> TemplatedTags { get; set; }

        public IEnumerable<TagEditResult> ChildTags { get; set; }

        public IEnumerable<TagEditResult> TmplObjTags { get; set; }

        // HasAccessListResult
        public IEnumerable<AccessControlResult> AccessControlList { get; set; }

        public IEnumerable<TaskEditResult> Tasks { get; set; }

        public bool AclChanged { get; set; }

        public NodeTemplate OriginalTemplate { get; set; }

        public NodeTemplateInstance TemplateInstance { get; set; }

        public NodeHierarchy ExistedNode { get; set; }

        /// <summary>
        /// Checks this node's own Properties first, then recurses into each inner item in order. It
        /// returns the first PropEditResult whose Id equals clientId exactly, so duplicate ids
        /// resolve to the earliest one found, and it returns null when nothing matches.
        /// </summary>
        public PropEditResult FindPropModel(string clientId)
        {
            if (this.Properties != null)
            {
                foreach (PropEditResult prop in this.Properties)
                {
                    if (prop.Id == clientId)
                    {
                        return prop;
                    }
                }
            }

            if (this.Items != null)
            {
                foreach (InnerNodeEditResult inner in this.Items)
                {
                    var result = inner.FindPropModel(clientId);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Compares this.Id before any child, so a caller that passes the root's own id gets the
        /// root back. Inner nodes are searched depth-first, and the result is null when no node in
        /// the tree has that id.
        /// </summary>
        public InnerNodeEditResult FindInnerModel(string clientId)
        {
            if (this.Id == clientId)
            {
                return this;
            }

            if (this.Items != null)
            {
                foreach (InnerNodeEditResult inner in this.Items)
                {
                    var result = inner.FindInnerModel(clientId);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The predicate is invoked with no null check, so it must not be null. It is tested on
        /// this node first and then on each inner node depth-first; the first node it accepts is
        /// returned.
        /// </summary>
        public InnerNodeEditResult FindInnerModel(Func<InnerNodeEditResult, bool> predicate)
        {
            if (predicate(this))
            {
                return this;
            }

            if (this.Items != null)
            {
                foreach (InnerNodeEditResult inner in this.Items)
                {
                    var result = inner.FindInnerModel(predicate);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        public IEnumerable<InnerNodeEditResult> GetInnerItems()
        {
            // Builds a lazy pre-order sequence, so it reflects Items at the time it is enumerated.
            // For example, root A with Items [B, C], where B has Items [D], yields A, B, D, C.
            return new[] { this }.Concat((this.Items ?? Enumerable.Empty<InnerNodeEditResult>()).SelectMany(c => c.GetInnerItems()));
        }
    }
}
