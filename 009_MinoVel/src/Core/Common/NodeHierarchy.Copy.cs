using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;

namespace MinoVel.Core.Common
{
    public partial class NodeHierarchy
    {
        /// <summary>
        /// Собирает новые идентификаторы копии узла, его свойств и представлений по атрибуту
        /// "OriginalSource" (старый идентификатор - новый).
        /// </summary>
        private static void CollectIds(Node copy, Dictionary<string, Guid> idCache)
        {
            var items = new List<IHasAttributes> { copy }
                .Concat(copy.Properties ?? Enumerable.Empty<IHasAttributes>())
                .Concat(copy.Presentations ?? Enumerable.Empty<IHasAttributes>());
            foreach (var item in items)
            {
                var idString = item.GetAttrValueString("OriginalSource");
                if (!String.IsNullOrEmpty(idString))
                {
                    idCache[idString] = item.Id;
                }
            }
        }

        /// <summary>
        /// Переводит ссылки копии узла (PropertyLink, псевдонимы задач, поля представлений) на
        /// новые идентификаторы; ссылки вне копируемой ветки остаются прежними.
        /// </summary>
        private static void RelinkNode(Node copy, Dictionary<string, Guid> idCache)
        {
            var linked = (copy.Properties ?? Enumerable.Empty<IHasAttributes>())
                .Concat(copy.Tasks ?? Enumerable.Empty<IHasAttributes>());
            foreach (var item in linked)
            {
                var pl = item.GetAttrValueString("PropertyLink");
                if (!String.IsNullOrEmpty(pl) && idCache.TryGetValue(pl, out var newPropertyLink))
                {
                    item.SetAttributeValue("PropertyLink", newPropertyLink);
                }
            }

            foreach (var alias in (copy.Tasks ?? Enumerable.Empty<NodeTask>()).SelectMany(t => t.Aliases ?? Enumerable.Empty<TaskAlias>()))
            {
                if (alias.PropertyId.HasValue && idCache.TryGetValue(alias.PropertyId.ToString(), out var newPropertyId))
                {
                    alias.PropertyId = newPropertyId;
                }
            }

            foreach (var presProp in (copy.Presentations ?? Enumerable.Empty<NodePresentation>()).SelectMany(p => p.Properties ?? Enumerable.Empty<PresentationProperty>()))
            {
                if (presProp.LinkedNodeId.HasValue && idCache.TryGetValue(presProp.LinkedNodeId.ToString(), out var newLinkedNodeId))
                {
                    presProp.LinkedNodeId = newLinkedNodeId;
                }
                if (presProp.NodePresentationId.HasValue && idCache.TryGetValue(presProp.NodePresentationId.ToString(), out var newPresentationId))
                {
                    presProp.NodePresentationId = newPresentationId;
                }
                if (presProp.NodePropertyId.HasValue && idCache.TryGetValue(presProp.NodePropertyId.ToString(), out var newNodePropertyId))
                {
                    presProp.NodePropertyId = newNodePropertyId;
                }
            }
        }
    }
}
