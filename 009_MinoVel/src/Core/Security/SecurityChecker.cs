using System;
using System.IO;
using log4net;
using MinoVel.Core.Supplier;
using MinoVel.Entities;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.ObjectModel;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace MinoVel.Core.Security
{
    public sealed partial class SecurityChecker : ISupplierComponent, IDisposable, ISecurityChecker
    {
        /// <summary>
        /// Главный лог-сервиса безопасности
        /// </summary>
        private ILog _logger = LogManager.GetLogger("SecurityChecker");
        /// <summary>
        /// Maps a thread to the user it acts for. The map is static, so it is shared by every
        /// SecurityChecker instance, and a Thread key stays in it until DisassociateUser runs on
        /// that same thread.
        /// </summary>
        private static Dictionary<Thread, Guid> _threadsOfUsers = new Dictionary<Thread, Guid>();
        private static List<Guid> _adminUsers = new List<Guid>();

        private IUsersStorage _usersStorage;

        private ITreeClient _treeclient;
        private NodeStorage _secStorage;

        private List<NodeChange[]> _pendingChanges = new List<NodeChange[]>();
        private Guid? _rootNodeId;

        private SecurityTreeItem _securityTree;
        private Dictionary<Guid, SecurityTreeItem> _securityCache = new Dictionary<Guid, SecurityTreeItem>();

        private Dictionary<Guid, SecurityRole> _roles = new Dictionary<Guid, SecurityRole>();
        private Dictionary<Guid, SecurityUser> _users = new Dictionary<Guid, SecurityUser>();

        private static Dictionary<int, int> _threadsUses = new Dictionary<int, int>();

        public SecurityChecker(ISupplier supplier, IUsersStorage uStore)
        {
            _usersStorage = uStore;
            _usersStorage.UsersLoaded += _usersStorage_UsersLoaded;
            _treeclient = supplier.BusManager.CreateTreeClient("SecurityChecker", ThreadingStrategy.SeparateThread);
            _treeclient.NodesChanged += _treeclient_NodesChanged;
            _treeclient.SubscribeAll(ESubscribeType.Map | ESubscribeType.Presentations | ESubscribeType.Security, null);
        }

        private void _usersStorage_UsersLoaded(IEnumerable<Node> obj)
        {
        }

        /// <summary>
        /// Bus changes that arrive before the security root has been seen are queued and replayed
        /// in order once it appears, so the tree never receives children ahead of the batch that
        /// creates the storage.
        /// </summary>
        private void _treeclient_NodesChanged(object sender, NodesChangedEventArgs e)
        {
            //если еще не создавали локальный контейнер
            if (_secStorage == null)
            {
                //ищем корень узла безопасности
                var syntRoot = e.Data.FirstOrDefault(c => c.Node != null && c.NodeChangeType != "NodeDeleted" &&
                    c.Node.HasAllTags("Supplier","ArmComponent"));//хотя бы какая-то сущность суппора нашлась
                // The first live node tagged with both "Supplier" and "ArmComponent" becomes the
                // root, and the local storage is seeded with it alone. Later batches merge into
                // that storage.
                if (syntRoot != null)
                {
                    //запоминаем подходящий корень
                    _rootNodeId = syntRoot.Node.Id;

                    _secStorage = new NodeStorage( new Node[] { syntRoot.Node }, true);
                }
            }

            // The whole drain runs under the queue lock, so concurrent notifications are handled
            // one batch at a time and in arrival order.
            lock (_pendingChanges)
            {
                //кидаем изменения в очередь
                _pendingChanges.Add(e.Data);

                //если коллекция безопасности не инициализирована, просто запоминаем, пока не придут данные из объекта безопасности
                if (_secStorage == null)
                    return;

                //обработка отложенных и текущих изменений
                foreach (var current in _pendingChanges.ToList())
                {

                    _secStorage.MergeChanges(current);

                    foreach (NodeChange change in current)
                    {

                        switch (change.NodeChangeType)
                        {
                            case "NodeAdded":

                                // If an id is added twice, the old subtree is removed before the
                                // new item is built, so stale children do not stay attached in the
                                // cache.
                                SecurityTreeItem comparedItem;
                                if ( _securityCache.TryGetValue(change.Node.Id, out comparedItem))
                                {
                                    _logger.WarnFormat("Добавляется сущность для отслеживания безопасности типа '{0}' с идентификатором '{1}', но в хранилище уже имеется сущность с таким идентификатором типа '{2}'. Старая сущность будет заменена.", change.Node.GetType().Name, change.Node.Id, comparedItem.EntityType);
                                    RemoveBranch(comparedItem);
                                }
                                AddSecurityItem(change.Node);
                                break;
                            case "NodeEdited":
                                
                                // An edit for an unknown id is handled as an add, which keeps the
                                // cache in step even when the add was missed.
                                if (_securityCache.TryGetValue(change.Node.Id, out comparedItem))
                                {
                                    UpdateSecurityItem(comparedItem, change.Node);
                                }
                                else
                                {
                                    _logger.WarnFormat("Обновляется сущность для отслеживания безопасности типа  '{0}' с идентификатором '{1}', но в хранилище отсутствует сущность для обнвления. Будет создана новая сущность.", change.Node.GetType().Name, change.Node.Id);
                                    AddSecurityItem(change.Node);
                                }

                                break;
                            case "NodeDeleted":

                                if (_securityCache.TryGetValue(change.NodeId, out comparedItem))
                                {
                                    RemoveBranch(comparedItem);
                                }
                                else
                                {
                                    _logger.WarnFormat("Удаляется сущность типа '{0}' с идентификатором '{1}', но в хранилище не нашлась сущность с таким идентификатором. Изменения не будут внесены.", change.Node == null ? "" : change.Node.GetType().Name, change.NodeId);
                                }
                                break;
                            // Any other change type is ignored for the security tree, although
                            // MergeChanges above has already applied it to the storage.
                            default:
                                
                                break;
                        }
                    }
                }

                _pendingChanges.Clear();
            }
        }

        private void UpdateSecurityItem(SecurityTreeItem ti, Node sac)
        {
            // Guards against applying a node to an item with a different id. In that case nothing
            // changes.
            if (ti.Id != sac.Id)
                return;

            // A null ACU collection becomes an empty array, so readers can iterate ACUs without a
            // null check.
            ti.ACUs = sac.ACUs == null ? new ACU[0] : sac.ACUs.ToArray();
            ti.AvailablePermissions = sac.AvailablePermissions;
            ti.EntityType = sac.GetType().Name;
            ti.IsInherited = !sac.NoInherit;
            // The parent must already be in the cache. A ParentId that is missing makes the
            // indexer throw KeyNotFoundException.
            ti.SecurityParent = sac.ParentId.HasValue ? _securityCache[sac.ParentId.Value] : null;
        }

        /// <summary>
        /// Removes the children first, depth first over a copy of the list because each child's
        /// removal takes it out of this list. Then the item is detached from its parent and dropped
        /// from the cache.
        /// </summary>
        private void RemoveBranch(SecurityTreeItem ti)
        {
            if (ti.SecurityChildren != null)
            {
                foreach (var csec in ti.SecurityChildren.ToList())
                    RemoveBranch(csec);
            }

            if (ti.SecurityParent != null && ti.SecurityParent.SecurityChildren != null)
                ti.SecurityParent.SecurityChildren.Remove(ti);
            _securityCache.Remove(ti.Id);
        }

        private void AddSecurityItem(Node newNode)
        {
            if (newNode == null)
                return;

            // The parent is looked up in the cache by ParentId. A node whose parent is not cached
            // replaces the tree root and starts with no security parent.
            SecurityTreeItem parent = null;
            if (newNode.ParentId.HasValue)
                _securityCache.TryGetValue(newNode.ParentId.Value, out parent);

            var sti = new SecurityTreeItem(newNode.Id)
            {
                ACUs = newNode.ACUs.ToArray(),
                AvailablePermissions = newNode.AvailablePermissions,
                EntityType = newNode.GetType().Name,
                IsInherited = !newNode.NoInherit,
                SecurityParent = parent,
                SecurityChildren = new List<SecurityTreeItem>()
            };
            if (parent!=null)
                parent.SecurityChildren.Add(sti);
            else
                _securityTree = sti;

            this._securityCache[sti.Id] = sti;


            // записи на текущем узле

            sti.SecurityChildren.AddRange(newNode.Properties.OfType<SecuredAttributeContainer>()
                .Concat(newNode.Presentations).Select(p => new SecurityTreeItem(p.Id)
                {
                    ACUs = p.ACUs.ToArray(),
                    AvailablePermissions = p.AvailablePermissions,
                    EntityType = p.GetType().Name,
                    IsInherited = !p.NoInherit,
                    SecurityChildren = null,
                    SecurityParent = sti,
                }));
            sti.SecurityChildren.ForEach(c => _securityCache[c.Id] = c);
        }

        private static Guid? GetCurrentThreadUserId()
        {
            Guid guid = Guid.Empty;
            // Returns null when the current thread has no associated user, which callers treat as
            // "deny".
            lock (_threadsOfUsers)
            {
                if (_threadsOfUsers.TryGetValue(Thread.CurrentThread, out guid))
                    return guid;
                else
                    return null;
            }
        }

        private AttributeContainer GetAllowedInternal(AttributeContainer source)
        {
            // The container itself must be readable, otherwise null is returned. When it is
            // readable, only children that pass the read check are kept in the clone.
            if (source == null || !IsReadPermitted(source.Id))
                return  null;
            
                return source.CloneContainer(null, ac => IsReadPermitted(ac.Id));
        }

        public IEnumerable<SecurityRole> Roles
        {
            get { return _roles.Values.ToList(); }
        }

        public IEnumerable<SecurityUser> Users
        {
            get { return _users.Values.ToList(); }
        }

        #region ISupplierComponent Members

        public void OnSettingsChanged(SupplierBaseOptions settings)
        {
        }

        public void RegisterTemplates(IEnumerable<NodeHierarchy> nodes)
        {
        }

        public string Name
        {
            get { return "SecurityChecker"; }
        }

        public void Dispose()
        {
            _roles.Clear();
            _users.Clear();
        }
        #endregion

        #region Access Checkers

        /// <summary>
        /// A null list means "no information" and gives null. An empty list gives zero allowed and
        /// zero denied flags, which is a different result. Why is returned holding only a header.
        /// </summary>
        private AccessFlags? CollectPermissions(IEnumerable<ACUclone> permissions, out string Why)
        {
            Why = "CollectPermissions:" + Environment.NewLine;
            EPermissionType allowed = 0;
            EPermissionType denied = 0;
            if (permissions != null)
            {
                foreach (ACUclone us in permissions)
                {
                    allowed |= us.Allowed;
                    denied |= us.Denied;
                }

                return new AccessFlags(allowed, denied);
            }
            return null;
        }

        /// <summary>
        /// Starts from all of first, adds the entries of second whose identity is not in first,
        /// then ORs the flags of the shared identities into the entry from first. Example:
        /// first={A: Read}, second={A: Write, B: Read} gives {A: Read|Write, B: Read}. The entries
        /// from first are changed in place.
        /// </summary>
        private List<ACUclone> IntersectUsers(List<ACUclone> first, List<ACUclone> second)
        {
            // собирание объединения с учетом объединений флагов
            List<ACUclone> conjunction = new List<ACUclone>();
            conjunction = conjunction.Concat(first).ToList();

            var comp = new ACUComparer();
            var intersection = second.Intersect(first,comp); //группы первого - группы второго и общая часть с объединением флагов
            conjunction = conjunction.Concat(second.Except(first,comp)).ToList(); //добавление второго без его пересечения с первым
            foreach (var acu in intersection)
            {
                var user = conjunction.Where(u => u.Identity == acu.Identity).FirstOrDefault(); //пересечение дубликатов
                user.Allowed |= acu.Allowed;
                user.Denied |= acu.Denied;
            }

            return conjunction;
        }

        /// <summary>
        /// Null counts as "no entries" rather than "nothing allowed". Two present values are
        /// combined by ORing both the allow and the deny sets. Example: self(Read, 0) with
        /// parent(Write, Read) gives (Read|Write, Read).
        /// </summary>
        private static AccessFlags? Inherit(AccessFlags? self, AccessFlags? parent)
        {
            AccessFlags? result = null;
            if (self != null && parent != null)
            {
                result = new AccessFlags(
                    self.Value.Allowed | parent.Value.Allowed,
                    self.Value.Denied | parent.Value.Denied);
            }
            else if (self != null)
            {
                result = self;
            }
            else if (parent != null)
            {
                result = parent;
            }
            return result;
        }

        /// <summary>
        /// Names are compared case-insensitively under the current culture, and the first match
        /// wins. An unknown name gives Guid.Empty.
        /// </summary>
        public Guid GetIdentity(string name, bool isGroup)
        {
            Guid result = Guid.Empty;
            if (isGroup)
            {
                SecurityRole role = _roles.Values.FirstOrDefault(g => (g.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)));
                result = role != null ? role.Id : Guid.Empty;
            }
            else
            {
                SecurityUser user = _users.Values.FirstOrDefault(u => (u.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)));
                result = user != null ? user.Id : Guid.Empty;
            }
            return result;
        }

        public SecurityUser GetUser(IPrincipal principal)
        {
            if (principal == null || principal.Identity == null) return null;

            var id = GetIdentity(principal.Identity.Name, false);
            SecurityUser user;
            _users.TryGetValue(id, out user);
            return user;
        }

        /// <summary>
        /// Проверяет, может ли текущий пользователи читать свойство/презентацию
        /// </summary>
        /// <param name="entId">ИД свойства/презентации</param>
        /// <returns>True, если данный пользователь может читать свойство/презентацию</returns>
        public bool IsReadPermitted(Guid entId, Guid? userId = null)
        {
            return IsPermitted(entId, EPermissionType.Read, userId);
        }

        /// <summary>
        /// Create is checked on the node id for adds and Modify for edits. Deletes use NodeId,
        /// because the change may carry no Node. Any other change type is refused.
        /// </summary>
        public bool IsEditPermitted(NodeChange nc, Guid? userId = null)
        {
            switch (nc.NodeChangeType)
            {
                case "NodeAdded":
                    return IsPermitted(nc.Node.Id, EPermissionType.Create, userId);
                case "NodeEdited":
                    return IsPermitted(nc.Node.Id, EPermissionType.Modify, userId);
                case "NodeDeleted":
                    return IsPermitted(nc.NodeId, EPermissionType.Delete, userId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Проверяет, может ли текущий пользователи модифицировать свойство
        /// (Данные с повышенным уровнем безопасности должны быть представлены в виде защищенных свойств и законцовок презентаций)
        /// </summary>
        /// <param name="propertyId">ИД свойства</param>
        /// <returns>True, если данный пользователь может модифицировать свойство</returns>
        public bool IsWritePermitted(Guid propertyId, Guid? userId = null)
        {
            return IsPermitted(propertyId, EPermissionType.Write, userId);
        }

        /// <summary>
        /// Проверяет, может ли текущий пользователь использовать указанный объект в указанном режиме
        /// </summary>
        /// <param name="obj">ИД объекта</param>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="requestedAccess">Запрашиваемый режим доступа</param>
        /// <returns>true в том и только в том случае, если данная операция разрешена для указанного пользователя</returns>
        public bool IsPermitted(Guid obj, EPermissionType requestedAccess, Guid? userId)
        {
            // An explicit userId wins over the thread's user. With neither one available the
            // answer is always false, so a thread that was never passed to AssociateUser is denied
            // everything.
            Guid? user = userId ?? GetCurrentThreadUserId();
            if (!user.HasValue)
                return false;

            // Users in the admin list skip every ACU check and are allowed any access. Only this
            // overload, which takes an optional user, does that; the four-argument IsPermitted
            // always evaluates the ACUs.
            if (_adminUsers.Contains(user.Value))
                return true;

            string why;
            return IsPermitted(obj, user.Value, requestedAccess, out why);
        }

        /// <summary>
        /// Запоминает код пользователя, связанный с текущим экземпляром потока
        /// </summary>
        /// <param name="userId">Идентификатор пользователя</param>
        public void AssociateUser(Guid userId)
        {
            // A thread can be bound to only one user at a time. Binding it again before
            // DisassociateUser throws.
            lock (_threadsOfUsers)
            {
                if (_threadsOfUsers.ContainsKey(Thread.CurrentThread))
                    throw new InvalidOperationException("Использование системой уже используемого потока!");
                _threadsOfUsers[Thread.CurrentThread] = userId;
            }
        }

        /// <summary>
        /// Отсоединяет код пользователя от текущего экземпляра потока
        /// </summary>
        public void DisassociateUser()
        {
            lock (_threadsOfUsers)
                _threadsOfUsers.Remove(Thread.CurrentThread);
        }
        #endregion



        #region Работа с ACL

        /// <summary>
        /// A prop that cannot be read is yielded as null rather than skipped, so the output keeps
        /// the same count and order as the input.
        /// </summary>
        public IEnumerable<T> GetAllowed<T>(IEnumerable<T> props)
            where T: SecuredAttributeContainer
        {
            foreach (var prop in props)
                yield return (T)GetAllowedInternal(prop);
        }

        /// <summary>
        /// Uses the current thread's user. The result is materialized, so the checks run once, at
        /// call time.
        /// </summary>
        public IEnumerable<NodeChange> GetAllowed( IEnumerable<NodeChange> source)
        {
            return
                (from n in source where IsEditPermitted(n) select n).ToList();
        }

        public List<ACUclone> GetOwnAccessList(Guid id)
        {
            SecurityTreeItem sti;
            if (!_securityCache.TryGetValue(id, out sti) || sti == null)
                return new List<ACUclone>();

            if (sti.ACUs == null)
                return new List<ACUclone>();


            var acl = new List<ACUclone>();
            foreach (ACU acu in sti.ACUs)
            {
                // Each ACU is wrapped as a non-inherited ACUclone, so edits to these clones stay
                // separate from the stored ACUs.
                acl.Add(new ACUclone(acu, false));
            }

            return acl;
        }

        

        /// <summary>
        /// Returns the ancestors nearest first, up to the root, and leaves out the item itself. An
        /// unknown id gives an empty array.
        /// </summary>
        public SecurityTreeItem[] GetParentSecurityObjects(Guid id)
        {
            var list = new List<SecurityTreeItem>();
            SecurityTreeItem current;
            _securityCache.TryGetValue(id, out current);

            SecurityTreeItem parent = null;

            //перебираем иерархию вверх до упора
            while (current != null)
            {
                parent = current.SecurityParent;
                if (parent != null)
                    list.Add(parent);
                current = parent;
            }


            return list.ToArray();
        }

        public List<ACUclone> GetInheritedAccessList(Guid obj)
        {

            var result = new List<ACUclone>();

            var parents = GetParentSecurityObjects(obj);
            if (parents != null)
            {
                //пересекаем со вторым (то есть оставляем, только те записи, котоыре присутствуют везде с минимальным количеством разрешений)
                foreach (var o in parents)
                {
                    if (o != null)
                    {
                        // The parent lists are combined by union with ORed flags. Every ancestor's
                        // full list contributes, starting from an empty list.
                        result = IntersectUsers(result, GetFullAccessList(o.Id));
                    }
                }
            }

            // The returned entries are marked Inherited so callers can tell them from own entries.
            foreach (ACUclone us in result)
                us.Inherited = true;

            return result;
        }

        public List<ACUclone> GetFullAccessList(Guid id)
        {
            SecurityTreeItem sti;
            if (!_securityCache.TryGetValue(id, out sti) || sti == null)
                return new List<ACUclone>();


            var own = GetOwnAccessList(id);

            // Inherited entries are merged in only when IsInherited is true. For a non-inheriting
            // item the own list is returned unchanged.
            if (sti.IsInherited)
                return IntersectUsers(own, GetInheritedAccessList(id));

            return own;
        }

        public AccessFlags? GetInheritedAccessFlags(Guid id, Guid identity, out string Why)
        {
            Why = "GetInheritedAccessFlags:" + Environment.NewLine;
            EPermissionType allowed = 0;
            EPermissionType denied = 0;
            SecurityTreeItem sti;
            // Without a cached item, or when the item does not inherit, the result is zero flags,
            // never null. So GetActualAccessFlags always receives a value here.
            if (_securityCache.TryGetValue(id, out sti) && (sti.IsInherited))
            {
                foreach (ACUclone ac in GetInheritedAccessList(id).Where(cu => cu.Identity.Equals(identity)))
                {
                    allowed |= ac.Allowed;
                    denied |= ac.Denied;
                }
            }
            return new AccessFlags(allowed, denied);
        }

        /// <summary>
        /// Получает флаги доступа для объекта; учитывает наследование.
        /// </summary>
        /// <param name="Why">Заполняется при вызове модуля супервизорами, содержит именованные условия</param>
        public AccessFlags? GetAccessFlags(Guid obj, Guid identity, out string Why)
        {
            // Keeps only the entries for this identity. An empty selection still yields flags of
            // zero rather than null.
            return CollectPermissions(GetFullAccessList(obj).Where(us => us.Identity.Equals(identity)), out Why);
        }

        public AccessFlags? GetGroupAccessFlags(Guid obj, Guid identity, out string Why)
        {

            AccessFlags? result = null;
            Why = "GetGroupAccessFlags:" + Environment.NewLine;
            //для групп возвращаем null
            if (_users.ContainsKey(identity))
            {
                string own;
                foreach (var role in _users[identity].Roles)
                {
                    // Each role is resolved through GetActualAccessFlags, so a role's own, group
                    // and inherited entries all count, and deny bits from any role carry over to
                    // the user.
                    var group = GetActualAccessFlags(obj, role.Id, out own);
                    Why += own;
                    result = Inherit(result, group);
                }
                if (result != null)
                    Why += string.Format("Наследуемые групповые флаги для объекта {0} и пользователя {1}: разрешено {2}, запрещено {3}." + Environment.NewLine,
                        obj, identity, result.Value.Allowed, result.Value.Denied);
                else
                    Why += string.Format("Наследуемые групповые флаги для объекта {0} и пользователя {1} не найдены." + Environment.NewLine, obj,
                            identity);
            }
            else
                Why += "Объект {0} является группой, наследуемые групповые флаги отсутствуют." + Environment.NewLine;

            return result;
        }

        public AccessFlags? GetActualAccessFlags(Guid obj, Guid user, out string Why)
        {
            string own = "";
            string group = "";
            string inherit = "";

            Why = "GetActualAccessFlags:" + Environment.NewLine;

            // own flags
            AccessFlags? ownFlags = GetAccessFlags(obj, user, out own);
            if (ownFlags != null)
                Why += string.Format(
                    "Собственные флаги доступа для объекта {0} и пользователя {1}: разрешено {2}, запрещено {3}." + Environment.NewLine,
                    obj, user, ownFlags.Value.Allowed, ownFlags.Value.Denied);
            else
                Why += string.Format("Собственные флаги доступа для объекта {0} и пользователя {1} не заданы." + Environment.NewLine,
                    obj, user);

            // group flags (считаем суммой действий, а не пересечением, как обычно. то есть, если у юзера нет записей, а групп - одна, то получится только записи с группы. Это правильно, поскольку у пользователя действительно нет акусов. Запрещенные в группах запрещены. Но разрешенные статическими группами не разрешают личных запрещений и доступов
            var groupFlags = GetGroupAccessFlags(obj, user, out group);
            if (groupFlags != null)
                Why += string.Format(
                    "Наследуемые флаги доступа для объекта {0} и групп пользователя {1}: разрешено {2}, запрещено {3}." + Environment.NewLine,
                    obj, user, groupFlags.Value.Allowed, groupFlags.Value.Denied);
            else
                Why += string.Format(
                    "Наследуемые флаги доступа для объекта {0} и групп пользователя {1} не заданы." + Environment.NewLine, obj, user);

            // inherited flags
            var inheritanceFlags = GetInheritedAccessFlags(obj, user, out inherit);
            if (inheritanceFlags != null)
                Why += string.Format(
                    "Унаследованные флаги доступа для объекта {0} и пользователя {1}: разрешено {2}, запрещено {3}." + Environment.NewLine,
                    obj, user, inheritanceFlags.Value.Allowed, inheritanceFlags.Value.Denied);
            else
                Why += string.Format(
                    "Унаследованные флаги доступа для объекта {0} и пользователя {1} не найдены." + Environment.NewLine, obj, user);

            // actual flags
            var actual = Inherit(Inherit(ownFlags, groupFlags), inheritanceFlags);
            if (actual != null)
                Why += string.Format("= Действительные флаги доступа для объекта {0} и группы пользователя {1}: разрешено {2}, запрещено {3}." + Environment.NewLine
                , obj, user, actual.Value.Allowed, actual.Value.Denied);
            else
                Why += string.Format("= Действительные флаги доступа для объекта {0} и группы пользователя {1} не найдены." + Environment.NewLine, obj, user);

            return actual;
        }

        public EPermissionType GetActualPermissions(Guid obj, Guid user, out string Why)
        {

            Why = "GetActualPermissions:" + Environment.NewLine;
            string flagsinfo;
            AccessFlags? flags = GetActualAccessFlags(obj, user, out flagsinfo);
            if (flags == null)
            {
                Why += flagsinfo + string.Format("= Настроек безопасности для объекта {0} не найдено, всё запрещено." + Environment.NewLine, obj);
                // No flags from any source means nothing is permitted.
                return 0;
            }

            EPermissionType allowed = flags.Value.Allowed;
            EPermissionType denied = flags.Value.Denied;
            // Deny beats allow bit by bit. Example: allowed Read|Write with denied Write gives
            // Read.
            EPermissionType actual = allowed & ~denied;
            Why += flagsinfo + String.Format("= Действующие разрешения для объекта {0}: разрешено {1}, запрещено {2}, итого {3}." + Environment.NewLine,
                obj, flags.Value.Allowed, flags.Value.Denied, actual);

            return actual;
        }

        public EPermissionType GetActualPermissions(Guid obj, Guid user)
        {
            string info;
            return GetActualPermissions(obj, user, out info);
        }


        /// <summary>
        /// Бросает исключение, если пользователю identity явно запрещен запрошенный режим доступа к данному объекту
        /// </summary>
        /// <param name="obj">Защищаемый объект</param>
        /// <param name="identity">Пользователь (идентификатор пользователя)</param>
        /// <param name="requestedAccess">Запрошенный режим доступа</param>
        public void RequestAccess(Guid obj, Guid identity, EPermissionType requestedAccess)
        {
            string why;
            why = "RequestAccess:" + Environment.NewLine;
            // Looks only at the identity's own and inherited entries. Groups are not consulted, so
            // a group allow does not satisfy this check.
            AccessFlags? flags = GetAccessFlags(obj, identity, out why);
            if (flags == null)
                throw new Exception(String.Format("Объект {0} является защищаемым, но отсутствуют записи о правах доступа к нему ({1})", obj.ToString(), why));

            // An explicit deny of any requested bit throws before the allow check runs.
            if ((flags.Value.Denied & requestedAccess) != 0)
                throw new Exception(String.Format("Пользователю {0} явно запрещены действия {1} с объетом {2}. Запрошено {3}.",
                    identity.ToString(), (flags.Value.Denied & requestedAccess).ToString(), obj.ToString(), requestedAccess.ToString()));

            // Every requested bit must be allowed. A partial allow throws, and the message lists
            // the bits that are missing.
            if ((flags.Value.Allowed & requestedAccess) != requestedAccess)
                throw new Exception(String.Format("Пользователю {0} не разрешены действия {1} с объектом {2}. Запрошено {3}.",
                    identity.ToString(), ((EPermissionType)~flags.Value.Allowed & requestedAccess).ToString(), obj.ToString(), requestedAccess.ToString()));
        }

        /// <summary>
        /// Определяет, разрешен ли пользователю identity запрошенный режим доступа к объето obj; учитывает наследование
        /// </summary>
        /// <param name="obj">Защищаемый объект</param>
        /// <param name="identity">Пользователь (идентификатор пользователя)</param>
        /// <param name="requestedAccess">Запрошенный режим доступа</param>
        /// <param name="Why">Содержит описание причин, почему метод вернул true или false; заполняется супервизорами NotifyXXX</param>
        /// <returns>true если запрошенный режим разрешен, false если <b>запрошенный режим не полностью разрешен</b> или установлен запрет (флаг <b>Denied</b>)</returns>
        public bool IsPermitted(Guid obj, Guid identity, EPermissionType requestedAccess, out string Why)
        {
            Why = "IsPermitted:" + Environment.NewLine;
            string flagsWhy = "";
            EPermissionType actual = GetActualPermissions(obj, identity, out flagsWhy);
            // All requested bits must be present in the effective set. A partial match is false.
            bool result = ((actual & requestedAccess) == requestedAccess); //а что делать-то? если разрешено только часть нужного - нельзя пропускать пользователя здесь, а то он получит null в качестве value
            Why += flagsWhy + String.Format("= Разрешения для объекта {0}: разрешено {1}, надо {2}, итого {3}." + Environment.NewLine,
                        obj, actual, requestedAccess, result);
            return result;
        }

        /// <summary>
        /// Добваляет <b>запрещенные</b> флаги доступа для указанного объекта и пользователя; создает требуемый объект аксесс контрола если его не существует
        /// </summary>
        /// <param name="obj">Объект для которого изменяются флаги доступа</param>
        /// <param name="userName">Имя пользователя для которого изменяются флаги доступа (или группы?)</param>
        /// <param name="denies"><i>Дополнительные</i> флаги запрещения доступа</param>
        public void AddDeny(SecurityTreeItem obj, string userName, bool isGroup, EPermissionType denies)
        {
            if (obj == null)
                return;
            Guid iid = GetIdentity(userName, isGroup);

            ACU acu2 = obj.ACUs.Where(u => u.UserId == iid).FirstOrDefault();
            if (acu2 == null)
                SetIdentityRights(obj, iid, false, 0, denies);
            else
            {
                // A deny on an existing entry is limited to the object's available permissions and
                // also clears the same bits from the allows, so one bit is never both allowed and
                // denied on that entry.
                acu2.Denied |= denies & obj.AvailablePermissions;
                acu2.Allowed &= ~denies;
            }
        }

        /// <summary>
        /// Удаляет <b>запрещенные</b> флаги доступа для указанного объекта и пользователя; создает требуемый объект аксесс контрола если его не существует
        /// </summary>
        /// <param name="obj">Объект для которого изменяются флаги доступа</param>
        /// <param name="userName">Имя пользователя для которого изменяются флаги доступа (или группы?)</param>
        /// <param name="denies"><i>Дополнительные</i> флаги разрешения доступа</param>
        public void RemoveDeny(SecuredAttributeContainer obj, string userName, bool isGroup, EPermissionType denies)
        {
            if (obj == null)
                return;
            Guid iid = GetIdentity(userName, isGroup);

            ACU acu2 = obj.ACUs.Where(u => u.UserId == iid).FirstOrDefault();
            if (acu2 != null)
            {
                acu2.Denied &= (EPermissionType)~denies;
            }
        }

        /// <summary>
        /// Добваляет <b>разрешенные</b> флаги доступа для указанного объекта и пользователя; создает требуемый объект аксесс контрола если его не существует
        /// </summary>
        /// <param name="obj">Объект для которого изменяются флаги доступа</param>
        /// <param name="userName">Имя пользователя для которого изменяются флаги доступа (или группы?)</param>
        /// <param name="permissions"><i>Дополнительные</i> разрешенные флаги доступа</param>
        public void AddPermission(SecurityTreeItem obj, string userName, bool isGroup, EPermissionType permissions)
        {
            if (obj == null)
                return;
            Guid iid = GetIdentity(userName, isGroup);
            ACU acu2 = obj.ACUs.Where(u => u.UserId == iid).FirstOrDefault();
            if (acu2 == null)
                SetIdentityRights(obj, GetIdentity(userName, isGroup), false, permissions, 0);
            else
            {
                // Mirror of AddDeny: the allow is limited to the available permissions and the
                // same bits are cleared from the denies.
                acu2.Allowed |= permissions & obj.AvailablePermissions;
                acu2.Denied &= ~permissions;
            }
        }

        /// <summary>
        /// Удадяет <b>разрешенные</b> флаги доступа для указанного объекта и пользователя; создает требуемый объект аксесс контрола если его не существует
        /// </summary>
        /// <param name="obj">Объект для которого изменяются флаги доступа</param>
        /// <param name="userName">Имя пользователя для которого изменяются флаги доступа (или группы?)</param>
        /// <param name="permissions"><i>Дополнительные</i> разрешенные флаги доступа</param>
        public void RemovePermission(SecuredAttributeContainer obj, string userName, bool isGroup, EPermissionType permissions)
        {
            if (obj == null)
                return;
            Guid iid = GetIdentity(userName, isGroup);

            ACU acu2 = obj.ACUs.Where(u => u.UserId == iid).FirstOrDefault();
            if (acu2 != null)
            {
                acu2.Allowed &= (EPermissionType)~permissions;
            }
        }

        /// <summary>
        /// Устанавливает флаги доступа для указанного объекта
        /// </summary>
        /// <param name="obj">Объект для которого устанавливаются флаги доступа</param>
        /// <param name="user">ИД объекта AccessControl (пользователя или группы) для которого устанавливаетсяфлаги доступа</param>
        /// <param name="appendRights">Флаг, указывающий, что действие прав доступа должно применяеться к существующим разрешениям, вместо перезаписи разрешений</param>
        /// <param name="allowed">Устанавливаемый набор разрешающих флагов доступа</param>
        /// <param name="denied">Устанавливаемый набор запрещающих флагов доступа</param>
        public ACU SetIdentityRights(SecurityTreeItem obj, Guid user, bool appendRights, EPermissionType allowed, EPermissionType denied)
        {
            if (obj == null) return null;
            // find any ACU with the requested id
            ACU acu = obj.ACUs.SingleOrDefault(u => u.UserId == user);

            // if not found, create one and associate it
            if (acu == null)
            {
                acu = new ACU
                {
                    UserId = user,
                    Allowed = 0,
                    Denied = 0,
                    Id = Guid.NewGuid()
                };
                AddToACUsers(acu);
            }

            // Appending ORs into the current flags, while overwriting replaces both sets outright.
            if (appendRights)
            {
                acu.Denied |= denied;
                acu.Allowed |= allowed;
            }
            else
            {
                acu.Denied = denied;
                acu.Allowed = allowed;
            }
            return acu;
        }

        /// <summary>
        /// Устанавливает флаги доступа для указанного объекта
        /// </summary>
        /// <param name="obj">Объект для которого устанавливаются флаги доступа</param>
        /// <param name="user">Имя объекта AccessControl (пользователя или группы) для которого устанавливаетсяфлаги доступа</param>
        /// <param name="isGroup">Определяет таковым ли является объект AccessControl для которого устанавливаetся набор флагов доступа</param>
        /// <param name="appendRights">Флаг, указывающий, что действие прав доступа должно применяеться к существующим разрешениям, вместо перезаписи разрешений</param>
        /// <param name="allowed">Устанавливаемый набор разрешающих флагов доступа</param>
        /// <param name="denied">Устанавливаемый набор запрещающих флагов доступа</param>
        public ACU SetIdentityRights(SecurityTreeItem obj, string user, bool isGroup, bool appendRights, EPermissionType allowed, EPermissionType denied)
        {
            return SetIdentityRights(obj, GetIdentity(user, isGroup), appendRights, allowed, denied);
        }

        /// <summary>
        /// Удаляет флаги доступа для указанного объекта
        /// </summary>
        /// <param name="obj">Объект для которого удаляется фалги доступа</param>
        /// <param name="user">ИД пользователя для которого удаляется фалги доступа</param>
        public void RemoveIdentityRights(SecuredAttributeContainer obj, Guid user)
        {
            if (obj == null)
                return;
            ACU acu = obj.ACUs.Where(u => u.UserId == user).FirstOrDefault();
            if (acu != null)
            {
                DeleteACU(acu);
            }
        }

        /// <summary>
        /// Удаляет флаги доступа для указанного объекта
        /// </summary>
        /// <param name="obj">Объект для которого удаляется фалги доступа</param>
        /// <param name="user">Имя пользователя для которого удаляется фалги доступа</param>
        public void RemoveIdentityRights(SecuredAttributeContainer obj, string user, bool isGroup)
        {
            RemoveIdentityRights(obj, GetIdentity(user, isGroup));
        }

        /// <summary>
        /// Устанавливает значение флага наследования флагов доступа для указанного объекта
        /// </summary>
        /// <param name="obj">Объект для которого устанавливается значение флага наследования</param>
        /// <param name="removeOwn">Должны ли быть удалены собственные разрешения объекта, если устроено наследование</param>
        public void SetInheritedFlag(SecuredAttributeContainer obj, bool removeOwn)
        {
            if (obj == null)
                return;
            // Turns inheritance on for the object. With removeOwn set, every own entry is deleted
            // through a copy, because DeleteACU may change obj.ACUs while it is being walked.
            obj.NoInherit = false;
            if (removeOwn)
            {
                var acls = new List<ACU>();
                acls.AddRange(obj.ACUs);

                foreach (ACU acu in acls)
                    DeleteACU(acu);
            }
        }

        /// <summary>
        /// Удаляет информацию о наследовании флагов доступа для указанного свойства
        /// </summary>
        /// <param name="id">ид свойства</param>
        /// <param name="copyInherited">Флаг, указывающий, копируются ли завпсимые права доступа в текущее свойство до удаления информации о наследовании прав</param>
        public void RemoveInheritedFlag(Guid id, bool copyInherited)
        {
            SecurityTreeItem sti;
            if (!_securityCache.TryGetValue(id, out sti) || sti == null)
                return;

            // Turns inheritance off on the cached item. With copyInherited set, the inherited
            // entries are ORed into own entries, and entries without an identity are skipped.
            sti.IsInherited = false;
            if (copyInherited)
            {
                var inherited = GetInheritedAccessList(id);
                foreach (var acl in inherited)
                    if (acl.Identity.HasValue)
                        SetIdentityRights(sti, acl.Identity.Value, true, acl.Allowed, acl.Denied);
            }
        }
        #endregion
    }

}
