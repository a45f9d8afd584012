using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using MinoVel.Service.Interfaces;
using Beldeno.Tools;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Tools;
using Unity;

namespace MinoVel.Service.SupplierComponent
{
    public class WebCache: IWebCache, ISupplierComponent, IDisposable, ICache
    {
        #region Fields

        #region Tree Components

        private ITreeClient _treeClient;

        private IDataClient _dataClient;

        private IDataClient _commandClient;

        private IDataClient _stateClient;

        #endregion

        #region Cache Storages

        private readonly Dictionary<Guid, PropCache> _propCache = new Dictionary<Guid, PropCache>(); 
        private readonly Dictionary<Guid, string> _iconCache = new Dictionary<Guid, string>(); 
        private readonly Dictionary<Guid, string> _presContentCache = new Dictionary<Guid, string>(); 

        #endregion

        private readonly ReaderWriterLockSlim _treeCacheLocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);


        private Guid _rootId;

        private const string InternalName = "WebCache";

        // ReSharper disable once InconsistentNaming
        private readonly ILog _logger = LogManager.GetLogger(
#if DEBUG
            "Debug." +
#endif
            InternalName);

        private HierarchyItem<NodeCache> _items;
        private HierarchyItem<NodeCache> _objects;
        private HierarchyItem<NodeCache> _channels;
        private HierarchyItem<NodeCache> _templates;

        private DebugPusher _debug;

        #endregion

        public void Initialize(DynamicData settings,IUnityContainer container)
        {
            _rootId = (settings.GetGuid("ManagerId") ?? Guid.Empty);
            // ReSharper disable once RedundantTypeArgumentsOfMethod
            container.RegisterInstance<IWebCache>(this);
            container.RegisterInstance<ICache>(this);
        }

        public async void OnInitializeFinished(IUnityContainer container)
        {
            var bManager = container.Resolve<IBusManager>();
            var tClient = bManager.CreateTreeClient(InternalName,
                ConnectorHandleMessageStrategy.SeparateThread);
            _treeClient = tClient;
           
            var dClient = bManager.CreateDataClient(InternalName,
                ConnectorHandleMessageStrategy.SeparateThread);
            _dataClient = dClient;
         
            var cClient = bManager.CreateCommandClient(InternalName,
                ConnectorHandleMessageStrategy.SeparateThread);
            _commandClient = cClient;

            var sClient = bManager.CreateStateClient(InternalName,
                ConnectorHandleMessageStrategy.SeparateThread);
            _stateClient = sClient;


           
            _debug = new DebugPusher(dClient);
            DebugAppender.SetPusher(_debug);


            // подписываемся на все ноды
            var initResp = await _treeClient.RequestEntities(new AllNode(ENodeContent.FullNode)).ConfigureAwait(false);
            OnSubscribeResponse(initResp.GetNodes());

            _treeClient.NodesChanged += OnNodesChanged;
            _treeClient.SubscribeAll(ENodeContent.FullNode);

            _dataClient.ValuesChanged += OnDataChanged;
            _dataClient.SubscribeAll();

            _commandClient.ValuesChanged += OnDataChanged;
            _commandClient.SubscribeAll();

            _stateClient.ValuesChanged += OnDataChanged;
            _stateClient.SubscribeAll();
        }



        private void OnDataChanged(object sender, ValuesChangedArgs e)
        {
            var actual = new List<PropertyValue>();

            _treeCacheLocker.EnterReadLock();
            try
            {
                foreach (var pv in e.PropertyValues)
                {
                    var c = _propCache.GetValueOrDefault(pv.PropertyId);
                    if (c != null)
                    {
                        if (c.Value == null || c.Value.UpdateTime <= pv.UpdateTime)
                        {
                            c.Value = pv;
                            actual.Add(pv);
                        }
                       
                    }
                }
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();
            }

            OnValuesChanged(new ValuesChangedArgs(actual));
        }


        #region Tree Methods

        private void OnNodesChanged(object sender, NodesChangedArgs e)
        {
            _treeCacheLocker.EnterWriteLock();
            try
            {
                if (_items == null)
                {
                    _logger.Fatal("Обновления дерева пришли раньше ответа на подписку");
                    return;
                }

                var added = e.Data.Where(d => d.NodeChangeType == EChangeType.Add).Select(d => d.Node);
                OnItemsAdded(added);

                var edited = e.Data.Where(d => d.NodeChangeType == EChangeType.Edit).Select(d => d.Node);
                OnItemsEdited(edited);

                var deleted = e.Data.Where(d => d.NodeChangeType == EChangeType.Delete).Select(d => d.NodeId);
                OnItemsDeleted(deleted);
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка при применении изменений дерева", ex);
            }
            finally
            {
                _treeCacheLocker.ExitWriteLock();
            }

            OnNodesChanged(e);
        }

        private void OnSubscribeResponse(IEnumerable<Node> changes)
        {
            var groupDict = changes.GroupBy(n => n.ParentId == null ? Guid.Empty : n.ParentId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            var roots = groupDict.GetValueOrDefault(Guid.Empty);
            if (roots == null)
            {
                _logger.Fatal("Ответ на подписку дерева получен, но не найден корневой элемент");
                return;
            }

            var rootForManager = roots.FirstOrDefault(i => i.Id == _rootId);

            _items = HierarchyItem<NodeCache>.Create(NodeCache.Create(rootForManager), null);
            UpdateCache(_items.Data, rootForManager);

            AddItems(groupDict, _items);

            CacheUpdated?.Invoke(this, null);
        }

        private void AddItems(Dictionary<Guid, List<Node>> sources, HierarchyItem<NodeCache> parent)
        {
            var children = sources.GetValueOrDefault(parent.Data.Id);
            if (children == null)
            {
                return;
            }

            foreach (var child in children)
            {
                var ci = CreateItem(child, parent);

                if (child.HasTag("$ObjectFolder"))
                {
                    _objects = ci;
                }
                else if (child.HasTag("$ChannelFolder"))
                {
                    _channels = ci;
                }
                else if (child.HasTag("$TemplateFolder"))
                {
                    _templates = ci;
                }


                AddItems(sources, ci);

                if (ci.Data.HasTag("debugger"))
                {
                    _debug.AddDebugger(ci.Data);
                }
            }
        }


        private HierarchyItem<NodeCache> CreateItem(Node node, HierarchyItem<NodeCache> parent)
        {
            var ic = HierarchyItem<NodeCache>.Create(NodeCache.Create(node), null);
            if (parent.Children.Any(c => c.Data.Id == node.Id))
            {
                return null;
            }
            parent.AddItem(ic);
            UpdateCache(ic.Data, node);

            return ic;
        }

        private void UpdateCache(NodeCache nodeCache, Node node, NodeCache oldItem = null)
        {
            // Обновляем значения параметров
            if (oldItem != null && oldItem.Properties != null && oldItem.Properties.Any())
            {
                foreach (var p in oldItem.Properties)
                {
                    PropCache oldProp;
                    if (nodeCache.Properties.TryGetValue(p.Key, out oldProp))
                    {
                        var c = p.Value;

                        if (c.Value != null &&
                            oldProp.Value != null &&
                            oldProp.Value.UpdateTime < c.Value.UpdateTime)
                        {
                            oldProp.Value = c.Value;
                        }
                    }
                }

                // Удаляем старые параметры из поискового кэша
                _propCache.RemoveRange(oldItem.Properties.Select(kv=>kv.Key).ToList());
            }

            _propCache.AddRange(nodeCache.Properties, p => p.Key, p => p.Value);

            if (!node.IsTemplate && !string.IsNullOrEmpty(node.IconContent))
            {
                _iconCache.AddOrUpdate(nodeCache.OriginalTemplateId ?? nodeCache.Id, node.IconContent);
            }

            if (node.Presentations != null)
            {
                foreach (var pr in node.Presentations)
                {
                    _presContentCache.AddOrUpdate(pr.OriginalTemplateId, pr.Content);
                }
            }
        }

        private void OnItemsAdded(IEnumerable<Node> newNodes)
        {
            var sortedNodes = HierarchiedSort(newNodes, GetRootNodes(newNodes));

            foreach (var nd in sortedNodes)
            {
                if (nd.ParentId == null)
                {
                    _items.Data = NodeCache.Create(nd);
                }
                else
                {
                    var h = FindBranch(nd.ParentId.Value);
                    if (h == null)
                    {
                        _logger.ErrorFormat("Не удалось найти родительский нод для элемента: {0} ({1})",
                            nd.DisplayName, nd.Id);
                        continue;
                    }
                    var ci = CreateItem(nd, h);
                    if (ci != null)
                    {
                        // ReSharper disable once PossibleNullReferenceException
                        if (ci.Data.HasTag("debugger"))
                        {
                            _debug.AddDebugger(ci.Data);
                        }
                    }
                }
            }
        }

        private void OnItemsEdited(IEnumerable<Node> nodes)
        {
            foreach (var nd in nodes)
            {
                var h = FindBranch(nd.Id);
                if (h == null)
                {
                    _logger.ErrorFormat("Не удалось найти нод для замены: {0} ({1})",
                        nd.DisplayName, nd.Id);
                    continue;
                }

                if (h.Parent == null && nd.ParentId == null || (h.Parent != null && h.Parent.Data.Id == nd.ParentId))
                {
                    // Изменилась свойства нода
                    ReplaceNode(h, nd);
                }
                else if (h.Parent != null && nd.ParentId != null)
                {
                    h.Parent.RemoveItem(h);
                    ReplaceNode(h, nd);

                    var nParent = FindBranch(nd.ParentId.Value);
                    if (nParent == null)
                    {
                        _logger.ErrorFormat("Нод сменил ссылку на родителя, но родителський нод найти не удалось: {0} ({1})",
                            nd.DisplayName, nd.Id);
                        continue;
                    }
                    nParent.AddItem(h);
                }

                if (h.Data.HasTag("debugger"))
                {
                    _debug.EditDebugger(h.Data);
                }
            }
        }

        private void ReplaceNode(HierarchyItem<NodeCache> hier, Node editedNode)
        {
            var oldItem = hier.Data;
            hier.Data = NodeCache.Create(editedNode);
            UpdateCache(hier.Data, editedNode, oldItem);
        }

        private void OnItemsDeleted(IEnumerable<Guid> nodes)
        {
            foreach (var id in nodes)
            {
                var h = FindBranch(id);
                if (h != null)
                {
                    foreach (var p in h.Data.Properties)
                    {
                        _propCache.Remove(p.Key);
                    }

                    if (h.Parent != null)
                    {
                        h.Parent.RemoveItem(h);
                    }

                    if (h.Data.HasTag("debugger"))
                    {
                        _debug.RemoveDebugger(id);
                    }
                }
            }
        }

        #endregion

        #region Interfaces Methods


        IEnumerable<INodeCache> ICache.GetObjects(IEnumerable<Guid> groups)
        {
            return GetObjects(groups);
        }

        public IEnumerable<NodeCache> GetObjects(IEnumerable<Guid> groups, bool excludeRoot = true)
        {
            return GetAllowedObjects(_objects, groups, excludeRoot);
        }

        public event EventHandler SecurityChange;

        protected virtual void OnSecurityChange()
        {
            SecurityChange?.Invoke(this, EventArgs.Empty);
        }

        IEnumerable<INodeCache> ICache.GetNodeChilden(Guid id, IEnumerable<Guid> groups)
        {
            return GetAllowedObjects(id, groups);
        }

        public IEnumerable<NodeCache> GetChanels(IEnumerable<Guid> groups)
        {
            return GetAllowedObjects(_channels, groups, true);
        }

        public IEnumerable<NodeCache> GetFullTree(IEnumerable<Guid> groups, bool hideSecurityNodes = true)
        {
            var lst = GetAllowedObjects(_items, groups);
            return hideSecurityNodes ? 
                lst.Where(n => n.HasNoTag("$User", "$UserFolder", "$UserGroup", "$UserGroupFolder")) 
                : lst;
        }

        public IEnumerable<NodeCache> GetAllowedObjects(Guid nodeId, IEnumerable<Guid> groups)
        {
            var h = FindBranch(nodeId);
            return GetAllowedObjects(h, groups);
        }

        private IEnumerable<NodeCache> GetAllowedObjects(HierarchyItem<NodeCache> hier, IEnumerable<Guid> groups, 
                                                        bool excludeRoot = false)
        {
            if (hier == null)
            {
                return null;
            }

            if (groups.Contains(SecurityConstants.AdminGroup))
            {
                // админу разрешено все
                _treeCacheLocker.EnterReadLock();
                try
                {
                    return hier.GetCollectionData().Where(h=>!excludeRoot || h != hier.Data).ToList();
                }
                finally
                {
                    _treeCacheLocker.ExitReadLock();
                }
            }

            _treeCacheLocker.EnterReadLock();

            var deniedList = new Dictionary<Guid, int>();
            var allowedDictionary = new Dictionary<Guid, NodeCache>();

            try
            {
                // В методе нельзя делать yield, так как связь может прерваться

                // Проверка на случай, если центральный нод заблокирован и не наследует разрешения
                var ap = GetAllowedPermission(hier, groups);
                if (ap.Denied.HasFlag(EPermissionType.Read))
                {
                    deniedList.Add(hier.Data.Id, 1);
                }
                else if (ap.Allowed.HasFlag(EPermissionType.Read))
                {
                    allowedDictionary.Add(hier.Data.Id, hier.Data);
                }

                foreach (var node in hier.GetCollectionData())
                {
                    if (node == hier.Data)
                    {
                        continue;
                    }

                    if (node.HasDeniedRecord(EPermissionType.Read, groups))
                    {
                        deniedList.Add(node.Id, 1);
                        continue;
                    }

                    if (node.NoInherit)
                    {
                        if (node.HasAllowedRecord(EPermissionType.Read, groups))
                        {
                            allowedDictionary.Add(node.Id, node);

                        }

                        continue;
                    }

                    if (node.ParentId != null && deniedList.ContainsKey(node.ParentId.Value))
                    {
                        deniedList.Add(node.Id, 1);
                        continue;
                    }

                    if ((node.ParentId != null && allowedDictionary.ContainsKey(node.ParentId.Value)) ||
                        (node.HasAllowedRecord(EPermissionType.Read, groups) && !allowedDictionary.ContainsKey(node.Id)))
                    {
                        allowedDictionary.Add(node.Id, node);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при чтении объектов", e);
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();

            }

            if (excludeRoot)
            {
                allowedDictionary.Remove(hier.Data.Id);
            }
            return allowedDictionary.Values;
        }

        private HierarchyItem<NodeCache> FindHierarchy(Func<HierarchyItem<NodeCache>, bool> predicate,
            IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            allowedPermissions = EPermissionType.None;
            _treeCacheLocker.EnterReadLock();

            try
            {
                var f = _items.GetCollection().FirstOrDefault(predicate);
                if (f == null)
                {
                    return null;
                }

                var ap = GetAllowedPermission(f, groups);
                allowedPermissions = ap.Allowed & ~ap.Denied;
                return f;
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при поиске нода", e);
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();

            }
            return null;
        }

        private HierarchyItem<NodeCache> FindHierarchy(Guid id, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            return FindHierarchy(h => h.Data.Id == id, groups, out allowedPermissions);
        }

        public NodeCache FindNode(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            var h = FindHierarchy(nodeId, groups, out allowedPermissions);
            return h != null
                ? h.Data
                : null;
        }

        public NodeCache FindTemplateRoot(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            var h = FindBranch(nodeId);
            Guid? trId = null;
            if (!h.Data.TemplateInstance)
            {
                trId = h.Data.Id;
            }
            else
            {
                for (var f = h; f != null; f = f.Parent)
                {
                    if (!f.Data.TemplateInstance)
                    {
                        trId = f.Data.Id;
                        break;
                    }
                }
            }

            if (trId == null)
            {
                allowedPermissions = EPermissionType.None;
                return null;
            }

            return FindNode(trId.Value, groups, out allowedPermissions);
        }

        public HierarchyItem<NodeCache> CreateAllowedBranch(Guid nodeId, IEnumerable<Guid> groups)
        {
            var hier = FindBranch(nodeId);
            var rootHierarchy = HierarchyItem<NodeCache>.Create(hier.Data, null);
            var nodes = GetAllowedObjects(hier, groups);
            foreach (var item in nodes)
            {
                if (item.Id == nodeId)
                {
                    continue;
                }
                (rootHierarchy.GetCollection().FirstOrDefault(t => t.Data.Id == item.ParentId) ?? rootHierarchy)
                    .AddItem(HierarchyItem<NodeCache>.Create(item, null));
            }
            return rootHierarchy;
        }



        public PropCache FindProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            allowedPermissions = EPermissionType.None;
            EPermissionType nodePermissions;
            var node = FindHierarchy(n => n.Data.Properties.ContainsKey(propId), groups, out nodePermissions);
            if (node == null)
            {
                return null;
            }
            var prop = node.Data.Properties.GetValueOrDefault(propId);
            if (prop == null)
            {
                return null;
            }
            if (prop.NoInherit)
            {
                allowedPermissions = prop.GetAllowed(groups);
            }
            else
            {
                var par = prop.GetSumRecord(groups);
                allowedPermissions = par.IsEmpty
                    ? (nodePermissions | EPermissionType.Edit)
                    : (par.Allowed & (nodePermissions | EPermissionType.Edit) & ~par.Denied);
            }
            return prop;
        }

        public IEnumerable<PropertyValue> GetValues(IEnumerable<Guid> props)
        {
            var result= new List<PropertyValue>();
            _treeCacheLocker.EnterReadLock();

            try
            {
                foreach (var id in props)
                {
                    var pc = _propCache.GetValueOrDefault(id);

                    if (pc != null && pc.Value != null)
                    {
                        result.Add(pc.Value);
                    }
                }
            }

            finally
            {
                _treeCacheLocker.ExitReadLock();
            }

            return result;
        }

        public NodeCache FindNodeByProperty(Guid propId, IEnumerable<Guid> groups, 
                    out EPermissionType allowedPermissions)
        {
            allowedPermissions = EPermissionType.None;

            _treeCacheLocker.EnterReadLock();
            var prop = _propCache.GetValueOrDefault(propId);
            _treeCacheLocker.ExitReadLock();

            
            if (prop == null)
            {
                return null;
            }


            var hier = FindHierarchy(n => n.Data.Id == prop.Parent.Id, groups, out allowedPermissions);
            if (hier == null)
            {
                return null;
            }
            return hier.Data;
        }

        public NodeCache FindNodeByProperty(Guid propId)
        {
            _treeCacheLocker.EnterReadLock();
            var prop = _propCache.GetValueOrDefault(propId);
            _treeCacheLocker.ExitReadLock();

            if (prop == null)
            {
                return null;
            }
            return prop.Parent;
        }

        public NodeCache FindNode(Guid id)
        {
            var hier = FindBranch(id);
            return hier != null
                    ? hier.Data
                    : null;
        }

        public NodeCache FindNode(string tag)
        {
            _treeCacheLocker.EnterReadLock();

            try
            {
                var f = _items.GetCollection().FirstOrDefault(t => t.Data.HasTag(tag));
                return f == null ? null : f.Data;
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при поиске нода", e);
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();
            }
            return null;
        }

        public NodeCache FindNode(string tag, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
           var f = FindHierarchy(n => n.Data.HasTag(tag), groups, out allowedPermissions);
            return f == null ? null : f.Data;
        }

        public HierarchyItem<NodeCache> FindBranch(Guid id)
        {
            _treeCacheLocker.EnterReadLock();

            try
            {
                return FindBranchUnsafe(id);
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при поиске нода", e);
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();
            }
            return null;
        }

        /// <summary>
        /// Ищет ноод без блокировки операциями записи в очереди Reader-Writer.
        /// </summary>
        /// <remarks>Метод небезопасен, так как возвращает элемент без блокировки в других потоках. Применять только в критических к производительности местах</remarks>
        public HierarchyItem<NodeCache> FindBranchUnsafe(Guid id)
        {
            return _items.GetCollection().FirstOrDefault(t => t.Data.Id == id);
        }

        public PropCache FindProperty(Guid propId)
        {
            _treeCacheLocker.EnterReadLock();
            var prop = _propCache.GetValueOrDefault(propId);
            _treeCacheLocker.ExitReadLock();
            return prop;
        }

        private AccessControlRecord GetAllowedPermission(HierarchyItem<NodeCache> item,
            IEnumerable<Guid> groups)
        {
            if (groups.Contains(SecurityConstants.AdminGroup))
            {
                return new AccessControlRecord
                {
                    Allowed = EPermissionType.Full,
                    Denied = EPermissionType.None
                };
            }

            var result = AccessControlRecord.CreateEmpty();

            for (var h = item; h != null; h = h.Parent)
            {
                if (h.Data.AccessControlList != null)
                {
                    result.Sum(h.Data.AccessControlList.Where(c => groups.Contains(c.GroupId)));
                }

                if (h.Data.NoInherit)
                {
                    break;
                }
            }

            return result;
        }

        public IEnumerable<NodeCache> GetTemplates(IEnumerable<Guid> groups)
        {
            _treeCacheLocker.EnterReadLock();

            try
            {
                bool isAdmin = groups.Contains(SecurityConstants.AdminGroup);

                var result = new List<NodeCache>();
                foreach (var hier in _templates.GetCollectionWrapper())
                {
                    if (hier.Source.Data != _templates.Data)
                    {
                        if (!isAdmin && !hier.Source.Data.IsAllowed(EPermissionType.Read, groups))
                        {
                            hier.EnumerateChildren = false;
                            continue;
                        }
                        result.Add(hier.Source.Data);
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при чтении объектов", e);
            }
            finally
            {
                _treeCacheLocker.ExitReadLock();

            }
            return null;
        }

        public string GetIcon(Guid id)
        {
            _treeCacheLocker.EnterReadLock();
            var iconContent = _iconCache.GetValueOrDefault(id);
            _treeCacheLocker.ExitReadLock();
            return iconContent;
        }

        public string GetPresContent(Guid id)
        {
            _treeCacheLocker.EnterReadLock();
            var content = _presContentCache.GetValueOrDefault(id);
            _treeCacheLocker.ExitReadLock();
            return content;
        }

        public bool HasPermission(Guid id, IEnumerable<Guid> groups, EPermissionType permission)
        {
            EPermissionType p;
            FindNode(id, groups, out p);
            return p.HasFlag(permission);
        }

        public bool Contains(Guid id)
        {
            return FindNode(id) != null;
        }

        #region Static methods

        private static IEnumerable<Node> HierarchiedSort(IEnumerable<Node> nodes, IEnumerable<Node> roots, List<Node> sorted = null)
        {
            sorted = sorted ?? new List<Node>();

            foreach (var root in roots)
            {
                sorted.Add(root);
                HierarchiedSort(nodes, nodes.Where(nd => root.Id == nd.ParentId).ToList(), sorted);
            }

            return sorted;
        }

        private static IEnumerable<Node> GetRootNodes(IEnumerable<Node> nodes)
        {
            var list = new List<Node>();
            foreach (var nd in nodes)
            {
                if (nd.ParentId != null && !nodes.Any(n => n.Id == nd.ParentId))
                {
                    list.Add(nd);
                }
            }

            return list;
        }

        #endregion

        #endregion

        public event EventHandler<ValuesChangedArgs> ValuesChanged;
        public event EventHandler<NodesChangedArgs> NodesChanged;
        public event EventHandler<IEnumerable<INodeChange>> CacheUpdated;

        protected virtual void OnValuesChanged(ValuesChangedArgs e)
        {
            ValuesChanged?.Invoke(this, e);
        }

        protected virtual void OnNodesChanged(NodesChangedArgs e)
        {
            NodesChanged?.Invoke(this, e);
            CacheUpdated?.Invoke(this, e.Data);
        }


        INodeCache ICache.FindNode(Guid nodeId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            return FindNode(nodeId, groups, out allowedPermissions);
        }

        IPropCache ICache.FindProperty(Guid propId, IEnumerable<Guid> groups, out EPermissionType allowedPermissions)
        {
            return FindProperty(propId, groups, out allowedPermissions);
        }

        bool ICache.ContainsInObjects(Guid id)
        {
            return _objects.FindById(id) != null;
        }

        INodeCache ICache.GetObjectsRootNode(IEnumerable<Guid> groups,
            out EPermissionType allowedPermissions)
        {
            var ap = GetAllowedPermission(_objects, groups);
            allowedPermissions = ap.Allowed & ~ap.Denied;
            return _objects.Data;
        }

        public string Name
        {
            get { return InternalName; }
        }

        public int? InitializePriority
        {
            get { return 4; }
        }

        public void Dispose()
        {
            _treeClient.NodesChanged -= OnNodesChanged;
            _treeClient.Dispose();

            _dataClient.ValuesChanged -= OnDataChanged;
            _dataClient.Dispose();

            _commandClient.ValuesChanged -= OnDataChanged;
            _commandClient.Dispose();

            _stateClient.ValuesChanged -= OnDataChanged;
            _stateClient.Dispose();
        }
    }
}
