using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Hierarchy;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Полный контроль доступа
    /// </summary>
    public class FullAccessControlModel
    {
        /// <summary>
        /// Разрешения для групп
        /// </summary>
        public FullPermissionModel Allow { get; private set; }

        /// <summary>
        /// Запреты для груп
        /// </summary>
        public FullPermissionModel Denied { get; private set; }

        /// <summary>
        /// Идентификатор группы/пользователя
        /// </summary>
        public Guid GroupId { get; set; }

        /// <summary>
        /// Имя группы/пользователя
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Конструктор с параметрами типов элемента конфигурации и его идентификатором
        /// </summary>
        /// <param name="groupId">Идентификатор группы</param>
        public FullAccessControlModel(Guid groupId)
        {
            GroupId = groupId;
            Allow = new FullPermissionModel();
            Denied = new FullPermissionModel();
        }

        /// <summary>
        /// Создание модели с именем пользователя или группы
        /// </summary>
        /// <param name="groupId">Идентификатор группы пользоваетелей</param>
        /// <param name="securityProvider">Провайдер безопасности</param>
        private static FullAccessControlModel Create(Guid groupId, ISecurityProvider securityProvider)
        {
            var result = new FullAccessControlModel(groupId);
            var user = securityProvider.GetUser(groupId);
            if (user != null)
            {
                result.GroupName = user.ShortName;
            }
            else
            {
                var group = securityProvider.GetUserGroup(groupId);

                if (group != null)
                {
                    result.GroupName = group.DisplayName;
                }
            }

            return result;
        }

        /// <summary>
        /// Создание полных контролей доступвсего списка контроля указанного каталога
        /// </summary>
        /// <param name="node">Каталог</param>
        /// <param name="webCache">Интерфейс веб-кеша</param>
        /// <param name="securityProvider">Провайдер венза семейства пользователей</param>
        /// <returns>Список полных контролей доступа</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForNodeCache(HierarchyItem<NodeCache> node,
            IWebCache webCache, ISecurityProvider securityProvider)
        {
            // Null, not empty, is returned when any argument is missing.
            if (node == null || webCache == null || securityProvider == null) return null;

            // формируем сводный список контроля
            var dict = new Dictionary<Guid, FullAccessControlModel>();

            // конечный каталог ссылаемый на оригинал
            var current = node;
            // Walks from the node up through its parents, merging rules per group id, so a group
            // appearing on several levels yields a single model.
            while (true)
            {
                if (current.Data.AccessControlList != null)
                {
                    // запоминаем ограничения/разрешения дочернего каталога
                    foreach (var acr in current.Data.AccessControlList)
                    {
                        FullAccessControlModel fullAcr;
                        if (!dict.TryGetValue(acr.GroupId, out fullAcr))
                        {
                            fullAcr = Create(acr.GroupId, securityProvider);
                            dict.Add(acr.GroupId, fullAcr);
                        }

                        // Rules from the node itself pass null as the source, and inherited rules
                        // pass the ancestor they came from, so each permission can show where it
                        // was inherited from. How repeated Init calls combine depends on
                        // FullPermissionModel.
                        fullAcr.Allow.Init(acr.Allowed, current.Data != node.Data ? current.Data : null);
                        fullAcr.Denied.Init(acr.Denied, current.Data != node.Data ? current.Data : null);
                    }
                }

                // Stopping after the level that has NoInherit means its own rules are still
                // included, but nothing above it is.
                if (current.Parent == null || current.Data.NoInherit) break;

                current = current.Parent;
            }

            // The order of the result follows the dictionary and is not guaranteed to be sorted.
            return dict.Values;
        }

        /// <summary>
        /// Создание специального контроля доступа для вывода в каталоге
        /// </summary>
        /// <param name="node">Каталог</param>
        /// <param name="webCache">Веб-кеш</param>
        /// <param name="securityProvider">Провайдер безопасности</param>
        /// <returns>Специальный контроль доступа для вывода в каталоге</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForNode(Node node, IWebCache webCache,
            ISecurityProvider securityProvider)
        {
            if (node == null || webCache == null || securityProvider == null) return null;

            var hier = webCache.FindBranch(node.Id);
            // If the branch is not found, the null result of CreateForNodeCache propagates to the
            // caller.
            return CreateForNodeCache(hier, webCache, securityProvider);
        }

        /// <summary>
        /// Создание полных контролей доступа для кеша свойства
        /// </summary>
        /// <param name="propCache">Кеш свойства</param>
        /// <param name="securityProvider">Провайдер венза</param>
        /// <returns>Полный контроль доступа</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForPropCache(PropCache propCache, ISecurityProvider securityProvider)
        {
            if (propCache == null || securityProvider == null) return null;

            if (propCache.AccessControlList == null) return null;
            // Property and presentation rules are not inherited, so every permission has a null
            // source and duplicate group ids are not merged.
            return propCache.AccessControlList.Select(acr =>
            {
                var result = Create(acr.GroupId, securityProvider);
                result.Allow.Init(acr.Allowed, null);
                result.Denied.Init(acr.Denied, null);
                return result;
            }).ToArray();
        }

        /// <summary>
        /// Создание полных контролей доступа для кеша представления
        /// </summary>
        /// <param name="presCache">Кеш представления</param>
        /// <param name="securityProvider">Провайдер венза</param>
        /// <returns>Полный контроль доступа</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForPresCache(PresCache presCache, ISecurityProvider securityProvider)
        {
            if (presCache == null || securityProvider == null) return null;

            if (presCache.AccessControlList == null) return null;
            return presCache.AccessControlList.Select(acr =>
            {
                var result = Create(acr.GroupId, securityProvider);
                result.Allow.Init(acr.Allowed, null);
                result.Denied.Init(acr.Denied, null);
                return result;
            }).ToArray();
        }

        /// <summary>
        /// Создание полных контролей доступа для свойства
        /// </summary>
        /// <param name="nodeProperty">Свойство</param>
        /// <param name="webCache">Веб-кеш</param>
        /// <param name="securityProvider">Провайдер безопасности</param>
        /// <returns>Полный контроль доступа для свойства</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForNodeProperty(NodeProperty nodeProperty, IWebCache webCache,
            ISecurityProvider securityProvider)
        {
            if (nodeProperty == null || webCache == null || securityProvider == null) return null;

            var propCache = webCache.FindProperty(nodeProperty.Id);
            return CreateForPropCache(propCache, securityProvider);
        }

        /// <summary>
        /// Создание полных контролей доступа для вида представления
        /// </summary>
        /// <param name="nodePresentation">Сущность вида</param>
        /// <param name="webCache">Веб-кеш</param>
        /// <param name="securityProvider">Провайдер безопасности</param>
        /// <returns>Полный контроль доступа для свойства</returns>
        internal static IEnumerable<FullAccessControlModel> CreateForNodePresentation(NodePresentation nodePresentation, IWebCache webCache,
            ISecurityProvider securityProvider)
        {
            if (nodePresentation == null || webCache == null || securityProvider == null) return null;

            var node = webCache.FindNode(nodePresentation.NodeId);
            if (node == null) return null;
            
            // First throws if the cached node has no presentation with this id, whereas a missing
            // node returns null.
            var pres = node.Presentations.First(p => p.Id == nodePresentation.Id);
            return CreateForPresCache(pres, securityProvider);
        }
    }
}
