using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Core.TemplateTools
{
    internal abstract partial class Updater
    {
        /// <summary>
        /// Атрибут, которым свойство или задача ссылается на свойство узла
        /// </summary>
        protected const string PropertyLinkAttr = "PropertyLink";

        /// <summary>
        /// Идентификатор свойства обновляемого объекта, созданного по свойству шаблона;
        /// null, если такого нет.
        /// </summary>
        protected virtual Guid? FindProperty(Guid templateId)
        {
            return null;
        }

        /// <summary>
        /// Приводит коллекцию объекта к коллекции шаблонов: элемент объекта соответствует шаблону,
        /// если его TemplateId равен Id шаблона. Недостающие элементы создаются (операция
        /// добавления), имеющиеся обновляются (операция изменения, если что-то изменилось), а при
        /// removeAbsent удаляются элементы, чей шаблон исчез; элементы без шаблона остаются.
        /// </summary>
        /// <returns>true, если коллекция или её элементы изменились</returns>
        protected bool UpdateCollection<TOwner, TItem, TTmpl>(IEnumerable<TTmpl> templates, TOwner obj,
            Expression<Func<TOwner, IEnumerable<TItem>>> selector, bool newItem, Guid nodeId, bool removeAbsent,
            Func<TTmpl, TItem, bool, Guid, bool> update = null, Func<TTmpl, TItem> create = null)
            where TOwner : IHasId
            where TItem : class, IHasId, IHasTemplateId
            where TTmpl : class, IHasId
        {
            var property = CommonHelper.GetPropertyInfo(selector);
            var items = ((IEnumerable<TItem>)property.GetValue(obj) ?? Enumerable.Empty<TItem>()).ToList();
            var templateList = (templates ?? Enumerable.Empty<TTmpl>()).ToList();
            var changed = false;

            foreach (var template in templateList)
            {
                var item = items.FirstOrDefault(i => i.TemplateId == template.Id);
                var isNew = item == null;
                if (isNew)
                {
                    item = create != null ? create(template) : CreateEntity<TTmpl, TItem>(template, true);
                    SetParentId(item, obj.Id);
                    items.Add(item);
                    AddOperation(nodeId, DomainOperation.CreateForAdd((IDomainEntity)item));
                }

                var itemChanged = update != null
                    ? update(template, item, isNew, nodeId)
                    : UpdateEntity(template, item, isNew, nodeId);

                if (!isNew && itemChanged)
                    AddOperation(nodeId, DomainOperation.CreateForEdit((IDomainEntity)item));

                changed |= isNew || itemChanged;
            }

            if (removeAbsent)
            {
                foreach (var item in items.Where(i => i.TemplateId.HasValue && templateList.All(t => t.Id != i.TemplateId)).ToList())
                {
                    items.Remove(item);
                    AddOperation(nodeId, DomainOperation.CreateForDelete((IDomainEntity)item));
                    changed = true;
                }
            }

            property.SetValue(obj, items);
            return changed;
        }

        /// <summary>
        /// Переносит ссылку PropertyLink шаблона на свойство обновляемого объекта, найденное через
        /// FindProperty. Объект-шаблон получает атрибут шаблона, прочие объекты - атрибут.
        /// </summary>
        protected void UpdatePropLinkAttr(IHasAttributesTemplates template, IHasId source, Guid nodeId, bool newItem)
        {
            var link = template.GetTmplAttrValue<Guid>(PropertyLinkAttr);
            var propId = link.HasValue ? FindProperty(link.Value) : null;
            if (!propId.HasValue)
                return;

            if (source is IHasAttributesTemplates sourceTemplates)
            {
                if (sourceTemplates.GetTmplAttrValue<Guid>(PropertyLinkAttr) == propId)
                    return;
                var isAdded = sourceTemplates.GetTmplAttribute(PropertyLinkAttr) == null;
                sourceTemplates.SetAttributeTemplateValue(PropertyLinkAttr, propId.Value);
                var attr = sourceTemplates.GetTmplAttribute(PropertyLinkAttr);
                AddOperation(nodeId, isAdded ? DomainOperation.CreateForAdd(attr) : DomainOperation.CreateForEdit(attr));
            }
            else if (source is IHasAttributes sourceAttributes)
            {
                var operation = sourceAttributes.SetAttrValue(PropertyLinkAttr, propId.Value);
                if (operation != null)
                    AddOperation(nodeId, operation);
            }
        }

        /// <summary>
        /// Добавляет операцию узла, если для этой сущности операции ещё нет
        /// </summary>
        protected void AddOperation(Guid nodeId, DomainOperation operation)
        {
            if (!_operations.TryGetValue(nodeId, out var changes) || changes.All(o => !Equals(o.DomainEntity, operation.DomainEntity)))
                _operations.AddOrUpdateCollection(nodeId, operation);
        }
    }
}
