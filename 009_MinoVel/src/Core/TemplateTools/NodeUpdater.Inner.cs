using System;
using System.Linq;
using MinoVel.Core.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;

namespace MinoVel.Core.TemplateTools
{
    internal partial class NodeUpdater
    {
        /// <summary>
        /// Обновляет узлы иерархии по шаблону в два прохода: сначала поля, свойства и дочерние
        /// узлы всего дерева, затем задачи, представления и ссылки на свойства, чтобы ссылки
        /// находили свойства в любом месте дерева. Корень иерархии сохраняет свои имя и описание,
        /// дочерние узлы следуют шаблону.
        /// </summary>
        protected bool OnInnerUpdate(INodeTemplate template, NodeHierarchy obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            _hierarchies.Add(obj);
            try
            {
                var result = UpdateStructure(template, obj, newItem, nodeId, nameof(Node.DisplayName), nameof(Node.Description));
                result |= UpdateContent(template, obj, newItem, nodeId);
                return result;
            }
            finally
            {
                _hierarchies.Remove(obj);
            }
        }

        private bool UpdateStructure(INodeTemplate template, NodeHierarchy obj, bool newItem, Guid nodeId, params string[] exceptFields)
        {
            var node = obj.Data;
            var result = UpdateEntity(template, node, newItem, nodeId, exceptFields);
            result |= UpdateCollection(template.PropertyTemplates, node, n => n.Properties, newItem, nodeId, true, UpdateProps);

            foreach (var childTemp in template.Children ?? Enumerable.Empty<NodeTemplateInstance>())
            {
                var hr = obj.Children.FirstOrDefault(ch => ch.Data.TemplateId == childTemp.Id);
                var isNew = hr == null;
                if (isNew)
                {
                    var child = CreateEntity<INodeTemplate, Node>(childTemp, true);
                    child.ParentId = node.Id;
                    hr = new NodeHierarchy(child);
                    obj.AddItem(hr);
                    AddOperation(child.Id, DomainOperation.CreateForAdd(child));
                }
                result |= UpdateStructure(childTemp, hr, isNew, hr.Data.Id);
            }

            return result;
        }

        private bool UpdateContent(INodeTemplate template, NodeHierarchy obj, bool newItem, Guid nodeId)
        {
            var node = obj.Data;
            var result = UpdateCollection(template.TaskTemplates, node, n => n.Tasks, newItem, nodeId, true, UpdateTask);
            result |= UpdateCollection(template.PresentationTemplates, node, n => n.Presentations, newItem, nodeId, true);
            UpdatePropertiesPropLinks(template.PropertyTemplates, node.Properties, nodeId, newItem);

            foreach (var childTemp in template.Children ?? Enumerable.Empty<NodeTemplateInstance>())
            {
                var hr = obj.Children.First(ch => ch.Data.TemplateId == childTemp.Id);
                result |= UpdateContent(childTemp, hr, newItem || hr.Data.Tasks == null, hr.Data.Id);
            }

            return result;
        }
    }
}
