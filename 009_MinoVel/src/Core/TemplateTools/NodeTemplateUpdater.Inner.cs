using System;
using System.Linq;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Templates;

namespace MinoVel.Core.TemplateTools
{
    internal partial class NodeTemplateUpdater
    {
        /// <summary>
        /// Обновляет экземпляр шаблона узла в два прохода: сначала поля, свойства и дочерние
        /// экземпляры всего дерева, затем задачи, представления и ссылки на свойства. Корень
        /// сохраняет свои имя и описание, дочерние экземпляры следуют шаблону.
        /// </summary>
        protected bool OnInnerUpdate(INodeTemplate template, INodeTemplate obj, bool newItem, Guid nodeId)
        {
            _templateInstance = obj;
            var result = UpdateStructure(template, obj, newItem, nodeId, nameof(obj.DisplayName), nameof(obj.Description));
            result |= UpdateContent(template, obj, newItem, nodeId);
            return result;
        }

        private bool UpdateStructure(INodeTemplate template, INodeTemplate obj, bool newItem, Guid nodeId, params string[] exceptFields)
        {
            var result = UpdateEntity(template, obj, newItem, nodeId, exceptFields);
            result |= UpdateCollection(template.PropertyTemplates, obj, n => n.PropertyTemplates, newItem, nodeId, true);
            result |= UpdateCollection(template.Children, obj, n => n.Children, newItem, nodeId, true,
                (childTemp, child, isNew, id) => UpdateStructure(childTemp, child, isNew, id));
            return result;
        }

        private bool UpdateContent(INodeTemplate template, INodeTemplate obj, bool newItem, Guid nodeId)
        {
            var result = UpdateCollection(template.TaskTemplates, obj, n => n.TaskTemplates, newItem, nodeId, true, UpdateTasks);
            result |= UpdateCollection(template.PresentationTemplates, obj, n => n.PresentationTemplates, newItem, nodeId, true);
            if (template.PropertyTemplates != null)
                UpdatePropertiesPropLinks(template.PropertyTemplates, obj.PropertyTemplates, nodeId, newItem);

            foreach (var childTemp in template.Children ?? Enumerable.Empty<NodeTemplateInstance>())
            {
                var child = obj.Children.First(c => c.TemplateId == childTemp.Id);
                result |= UpdateContent(childTemp, child, newItem || child.TaskTemplates == null, nodeId);
            }

            return result;
        }
    }
}
