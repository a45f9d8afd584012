/*
 * Declares a cache of nodes, properties and templates that is queried by id, tag or property id.
 * Most queries take the caller's group ids, and several return the permissions those groups hold
 * through an out parameter; other overloads take no groups at all. Three events report security,
 * value and node changes.
 */
using MinoVel.Service.Models.Cache;
using System;
using System.Collections.Generic;


using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Service.Interfaces
{
    interface IWebCache
    {
        IEnumerable<NodeCache> GetObjects(IEnumerable<Guid> groups, bool excludeRoot = true);

        IEnumerable<NodeCache> GetChanels(IEnumerable<Guid> groups);

        IEnumerable<NodeCache> GetFullTree(IEnumerable<Guid> groups, bool hideSecurityNodes = true);

        IEnumerable<NodeCache> GetAllowedObjects(Guid nodeId, IEnumerable<Guid> groups);

        /// <summary>
        /// The overloads with groups return the item together with allowedPermissions;
        /// PresSubscribeDesc checks the Read flag on this value only after getting a non-null
        /// result.
        /// </summary>
        NodeCache FindNode(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);
        NodeCache FindTemplateRoot(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);
        NodeCache FindNode(string tag);

        NodeCache FindNode(string tag, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);

        /// <summary>
        /// Returns a hierarchy branch rooted at nodeId for the given groups; PresSubscribeDesc
        /// passes such branches to PresentationHelper.FindPresProps.
        /// </summary>
        HierarchyItem<NodeCache> CreateAllowedBranch(Guid nodeId, IEnumerable<Guid> groups);

        PropCache FindProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);

        NodeCache FindNodeByProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);

        NodeCache FindNodeByProperty(Guid propId);

        NodeCache FindNode(Guid id);

        HierarchyItem<NodeCache> FindBranch(Guid id);

        PropCache FindProperty(Guid propId);

        IEnumerable<NodeCache> GetTemplates(IEnumerable<Guid> groups);

        string GetIcon(Guid id);

        string GetPresContent(Guid id);

        bool HasPermission(Guid id, IEnumerable<Guid> groups, EPermissionType permission);

        bool Contains(Guid id);

        event EventHandler SecurityChange;
        event EventHandler<ValuesChangedArgs> ValuesChanged;
        event EventHandler<NodesChangedArgs> NodesChanged;
    }
}
