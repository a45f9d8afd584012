/*
 * Turns a tree of edited node models into the domain operations and new property values needed to
 * save them. GetChanges creates one helper per call. PrepareModels loads the stored node for every
 * existing model returned by GetCollection and checks cache permissions recursively. UpdateModel
 * then walks each root model depth-first and collects at most one NodeDomainOperation per node.
 * _domainOperations and _newValues are filled during that walk and returned together. The order
 * matters because UpdateModel reads model.Object, which PrepareModels sets for existing nodes and
 * GetNodeChange sets for new nodes before their children are visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.ViewModels.Edit;

using Microsoft.Practices.ObjectBuilder2;
using Unity;
using Beldeno.Tools;

namespace MinoVel.Service.Tools.Save;

internal class SimpleNodeHelper
{
    private readonly ILog _logger = LogManager.GetLogger("SimplNodeHelper");
    private readonly IdStore _idStore;
    /// <summary>
    /// Accumulated across the whole walk of all root models, not per node.
    /// </summary>
    private readonly List<NodeDomainOperation> _domainOperations = [];
    private readonly List<PropertyValue> _newValues = [];
    private readonly IEnumerable<SimpleNodeEditResult> _models;
    private readonly ITreeClient _treeClient;
    private readonly IWebCache _webCache;
    private readonly IUser _currentUser;

    /// <summary>
    /// Private, so the lists above are only filled through a single GetChanges call.
    /// </summary>
    private SimpleNodeHelper(IdStore idStore, IEnumerable<SimpleNodeEditResult> models, ITreeClient treeClient, IWebCache webCache, IUser user)
    {
        _idStore = idStore;
        _models = models;
        _treeClient = treeClient;
        _webCache = webCache;
        _currentUser = user;
    }

    /// <summary>
    /// Loading and access checks run before any operation is built, so a missing node or missing
    /// permission throws and no partial result is returned.
    /// </summary>
    public static async Task<EditResult> GetChanges(IEnumerable<SimpleNodeEditResult> models, ITreeClient treeClient, IWebCache webCache, IUser user)
    {
        var sh = new SimpleNodeHelper(new IdStore(), models, treeClient, webCache, user);

        await sh.PrepareModels();

        foreach (var m in models)
        {
            sh.UpdateModel(m);
        }

        return new EditResult { DomainOperations = sh._domainOperations, Values = sh._newValues };
    }

    private async Task PrepareModels()
    {
        // New models have no stored node yet, so only existing ones are fetched, in a single
        // batched request.
        var toPrepare = _models.SelectMany(m => m.GetCollection()).Where(c => !c.IsNew).ToList();
        var ids = toPrepare.Select(m => _idStore.GetId(m.Id)).ToList();
        var nodes = (await _treeClient.RequestEntities(new NodesById(ENodeContent.FullNode, ids, null))).GetNodes().ToListIfNot();

        foreach (var m in toPrepare)
        {
            // Matching the fetched nodes relies on GetId returning the same Guid here as it did
            // when the request ids were built.
            Guid mid = _idStore.GetId(m.Id);

            Node node = nodes.FirstOrDefault(n => n.Id == mid);

            // One unmatched model aborts the whole save.
            m.Object = node ?? throw new Exception("Не удалось найти объект " + m.DisplayName + " в базе");
        }

        // Only roots are passed in; CheckAccess recurses through Children with each model as the
        // next parent.
        foreach (var m in _models)
        {
            CheckAccess(m, null);
        }
    }

    private void CheckAccess(SimpleNodeEditResult m, SimpleNodeEditResult? parent)
    {
        if (m.IsNew)
        {
            // Only the topmost new node in a chain is checked: the parent is either an existing
            // parent model or, for a root, m.ParentId. For example, a new root under an existing
            // node X needs AddChild on X, while that new root's new child skips the check.
            if (parent == null || !parent.IsNew)
            {
                EPermissionType parentPerms;
                var parentNode = parent != null
                    ? _webCache.FindNode(_idStore.GetId(parent.Id), _currentUser.AccessKeys, out parentPerms)
                    : _webCache.FindNode(m.ParentId, _currentUser.AccessKeys, out parentPerms);

                if (parentNode == null)
                {
                    throw new Exception("Не удалось найти родительский элемент в кеше");
                }

                if (!parentPerms.HasFlag(EPermissionType.AddChild))
                {
                    throw new Exception("Нет прав на добавление объекта");
                }
            }
        }
        else
        {
            // Every existing model, including one marked deleted, needs Edit permission on its
            // cached node.
            var found = _webCache.FindNode(_idStore.GetId(m.Id), _currentUser.AccessKeys, out EPermissionType resultPerms);
            if (found == null)
            {
                throw new Exception("Не удалось найти объект в кеше");
            }

            if (!resultPerms.HasFlag(EPermissionType.Edit))
            {
                throw new Exception("Не достаточно прав для редактирования объекта");
            }
        }

        m.Children?.ForEach(c =>
        {
            CheckAccess(c, m);
        });
    }

    /// <summary>
    /// Children receive model.Object, so a child of a new node gets that node's freshly assigned Id
    /// as its ParentId.
    /// </summary>
    private void UpdateModel(SimpleNodeEditResult model, Node? parent = null)
    {
        EnumerableTools.AddSave(_domainOperations, GetNodeChange(model, parent));

        model.Children?.ForEach(p =>
        {
            UpdateModel(p, model.Object);
        });
    }

    private NodeDomainOperation? GetNodeChange(SimpleNodeEditResult model, Node? parent = null)
    {
        var id = _idStore.GetId(model.Id);
        List<DomainOperation> operations = [];
        // The new node is fully built first. The operations returned by the CommonSTools calls and
        // UpdateProperties are discarded here, and only what ParseAdd yields for n is collected.
        if (model.IsNew)
        {
            var n = new Node
            {
                Id = id,
                ParentId = parent != null ? parent.Id : model.ParentId,
                DisplayName = model.DisplayName,
                Description = model.Description,
                CreationTime = DateTime.UtcNow
            };

            CommonSTools.UpdateAttrs(n, model.Attributes);
            CommonSTools.UpdateTags(n, model.Tags);

            CommonSTools.UpdateAcl(n, model, n.Id);


            UpdateProperties(n, model.Properties);

            operations.AddRange(DomainOperation.ParseAdd(n));

            // Set before the children are visited, because UpdateModel passes it on as their
            // parent.
            model.Object = n;
        }
        else if (model.IsDeleted)
        {
            // A delete produces only this single operation, yet UpdateModel still visits the
            // deleted node's children.
            operations.Add(DomainOperation.CreateForDelete(model.Object));
        }
        else
        {
            // Only name and description differences produce an edit of the node itself;
            // properties, attributes, tags and ACL each add their own operations.
            bool hasChanges = false;
            if (model.Object.DisplayName != model.DisplayName)
            {
                model.Object.DisplayName = model.DisplayName;
                hasChanges = true;
            }
            if (model.Object.Description != model.Description)
            {
                model.Object.Description = model.Description;
                hasChanges = true;
            }

            if (hasChanges)
            {
                operations.Add(DomainOperation.CreateForEdit(model.Object));
            }

            operations.AddRange(UpdateProperties(model.Object, model.Properties));

            operations.AddRange(CommonSTools.UpdateAttrs(model.Object, model.Attributes));

            operations.AddRange(CommonSTools.UpdateTags(model.Object, model.Tags));

            operations.AddRange(CommonSTools.UpdateAcl(model.Object, model, model.Object.Id).SelectMany(s => s.Operations));
        }

        // Null when nothing changed, for example an existing node whose fields all match the
        // model.
        return operations.Any() ? new NodeDomainOperation(operations, id) : null;
    }

    private IEnumerable<DomainOperation> UpdateProperties(Node node, IEnumerable<SimplePropEditResult> properties)
    {
        var result = new List<DomainOperation>();

        if (properties == null)
        {
            return result;
        }

        // Changes are applied to ps, which is assigned back to node.Properties at the end, so
        // removals and additions show on the node.
        var ps = node.Properties != null ? node.Properties.ToListIfNot() : [];
        foreach (var p in properties)
        {
            Guid propId = _idStore.GetId(p.Id);
            NodeProperty? np = ps.FirstOrDefault(x => x.Id == propId);

            // Deleting a property that is not on the node is silently ignored.
            if (p.IsDeleted)
            {
                if (np != null)
                {
                    result.Add(DomainOperation.CreateForDelete(np));
                    ps.Remove(np);
                }

                continue;
            }

            // A new property whose id already exists on the node produces nothing, so repeated
            // submissions do not add it twice.
            if (p.IsNew)
            {
                if (np == null)
                {
                    np = new NodeProperty
                    {
                        Id = propId,
                        NodeId = node.Id,
                        DisplayName = p.DisplayName,
                        Description = p.Description,
                        DataType = p.DataType,
                        CreationTime = DateTime.UtcNow,
                    };

                    CommonSTools.UpdateAttrs(np, p.Attributes);
                    CommonSTools.UpdateTags(np, p.Tags);

                    ps.Add(np);

                    // An empty value gives the type's default. Otherwise the value is parsed as
                    // p.DataType, and if that returns null it is retried with the Array flag added
                    // to the type.
                    var valueContainer = String.IsNullOrEmpty(p.Value) ?
                        ValueContainer.CreateDefault(p.DataType)
                        :
                        ValueContainer.Parse(p.Value, p.DataType) ?? ValueContainer.Parse(p.Value, p.DataType | EDataType.Array);

                    var newVal = PropertyValue.Create(propId, valueContainer, null, Quality.GOOD, null, null);
                    np.Value = newVal;

                    // New values are reported separately from the domain operations, in
                    // EditResult.Values.
                    _newValues.Add(np.Value);

                    result.AddRange(DomainOperation.ParseAdd(np));
                }

                continue;
            }

            // An existing property that cannot be found on the node is skipped without error.
            if (np != null)
            {
                bool hasChanges = false;
                if (np.DisplayName != p.DisplayName)
                {
                    np.DisplayName = p.DisplayName;
                    hasChanges = true;
                }
                if (np.Description != p.Description)
                {
                    np.Description = p.Description;
                    hasChanges = true;
                }
                if (np.DataType != p.DataType)
                {
                    np.DataType = p.DataType;
                    hasChanges = true;
                }

                if (hasChanges)
                {
                    result.Add(DomainOperation.CreateForEdit(np));
                }

                // The value is replaced only when ValueChanged is set, and a value change alone
                // adds no edit operation.
                if (p.ValueChanged)
                {
                    var valueContainer = String.IsNullOrEmpty(p.Value) ?
                        ValueContainer.CreateDefault(p.DataType)
                        :
                        ValueContainer.Parse(p.Value, p.DataType) ?? ValueContainer.Parse(p.Value, p.DataType | EDataType.Array);

                    var newVal = PropertyValue.Create(propId, valueContainer, null, Quality.GOOD, null, null);
                    np.Value = newVal;

                    _newValues.Add(np.Value);
                }

                result.AddRange(CommonSTools.UpdateAttrs(np, p.Attributes));
                result.AddRange(CommonSTools.UpdateTags(np, p.Tags));
            }
        }

        node.Properties = ps;
        return result;
    }
}
