/*
 * Declares read access to a cached configuration tree of nodes and their properties, the current
 * property values, and an event raised when the tree structure is updated. Lookups of nodes and
 * properties take a sequence of group identifiers, and some also return the allowed permission
 * type through an out parameter.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Core.Common;
using MinoVel.Entities.Interfaces;

/// <summary>
/// Пространство имен содержит представление кеша приложения, в том числе
/// конфигурации и текущих значений переменных.
/// </summary>
namespace MinoVel.Core.Cache
{
    /// <summary>
    /// Доступ к кэшу конфигурации.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// Returns object nodes, taking the given group identifiers into account.
        /// </summary>
        IEnumerable<INodeCache> GetObjects(IEnumerable<Guid> groups);

        /// <summary>
        /// Looks up a single node by id and returns the permission type allowed for the groups
        /// through the out parameter.
        /// </summary>
        INodeCache FindNode(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);

        /// <summary>
        /// Same lookup as FindNode, but for a property by its id.
        /// </summary>
        IPropCache FindProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions);
        
        /// <summary>
        /// Reads the values for a set of property ids in one call.
        /// </summary>
        IEnumerable<PropertyValue> GetValues(IEnumerable<Guid> props);

        bool ContainsInObjects(Guid id);

        IEnumerable<INodeCache> GetNodeChilden(Guid id, IEnumerable<Guid> groups);

        INodeCache GetObjectsRootNode(IEnumerable<Guid> groups, out EPermissionType allowedPermissions);

        /// <summary>
        /// Возникает в случае, когда к кэшу пришло обновления
        /// древовидной структуры конфигурации.
        /// </summary>
        event EventHandler<IEnumerable<INodeChange>> CacheUpdated;
    }

    public interface INodeCache : IHasAccessList, IHasId, IHasTagString
    {
        string DisplayName { get; }

        string Description { get; }

        Guid? ParentId { get; }

        IEnumerable<IPropCache> Properties { get; }

        string HierarchyPath { get; }
    }
    
    public interface IPropCache: IHasAccessList, IHasId, IHasTagString
    {
        string DisplayName { get; }

        string Description { get; }

        EDataType DataType { get; }

        bool IsArchive { get; }

        bool ReadOnly { get; }

        string Format { get; }

        string MeasUnit { get; }

        /// <summary>
        /// The only settable member of these two interfaces; it holds the property's current value.
        /// </summary>
        PropertyValue Value { get; set; }
    }
}
