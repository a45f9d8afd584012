/*
 * Builds edit models for one direction (input or output) of a task's arguments from its task
 * template and the task's stored aliases. CreateFromNode keeps the template aliases of that
 * direction, pairs each with the stored alias carrying the same template id, and builds the model
 * with Create. Binding data is then filled by one of two paths. When the template alias names a
 * template property, FillTemplateBindInfo searches the node hierarchy. Otherwise FillBindInfo
 * looks the bound property up through the web cache.
 */
using MinoVel.Core.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Service.Interfaces;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Полная модель аргумента задачи тега
    /// </summary>
    public class FullTaskAliasEditModel : TaskAliasEditModel
    {
        /// <summary>
        /// Относительный путь к привязанному свойству с точностью до узла который содержит в имени свойства
        /// </summary>
        public string BindPath { get; set; }

        /// <summary>
        /// Имя привязаного свойства
        /// </summary>
        public string BindPropertyName { get; set; }

        /// <summary>
        /// Id привязанного узла
        /// </summary>
        public string NodeBindId { get; set; }

        /// <summary>
        /// Создание аргумента задачи по шаблону
        /// </summary>
        /// <param name="alias">Шаблон</param>
        /// <param name="taskAlias">Аргумент задачи если он существует</param>
        /// <returns>Аргумент задачи по названному шаблону</returns>
        public static FullTaskAliasEditModel Create(NodeTaskAliasTemplate alias, TaskAlias taskAlias = null)
        {
            // Id stays null when no stored alias is passed; binding fields are left for the fill
            // methods to set.
            return new FullTaskAliasEditModel
            {
                Id = taskAlias?.Id.ToString(),
                TemplateId = alias.Id.ToString(),

                DataType = alias.DataType,
                DisplayName = alias.DisplayName,
                DefaultValue = alias.DefaultValue,
                IsInput = alias.IsInput,
                NetVarNames = alias.NetVarNames
            };
        }

        private static void FillTemplateBindInfo(FullTaskAliasEditModel model, TaskAlias alias, NodeHierarchy nh, NodeTaskAliasTemplate aliasTmpl, bool innerTemplate)
        {
            model.IsTemplateBinding = true;
            // Editing is locked either by the template's own flag or because the caller is working
            // on an inner template.
            model.LockEditBinding = aliasTmpl.IsTemplatedLink || innerTemplate;
            // This value is kept only if no property in the hierarchy matches the template
            // property id below.
            model.PropertyBindId = alias.PropertyId.ToString();

            foreach (var nodeItem in nh.GetCollectionData())
            {
                if(nodeItem.Properties == null) continue;

                foreach (var prop in nodeItem.Properties)
                {
                    // The loop has no break, so when several properties match, the last one found
                    // across the hierarchy wins.
                    if(prop.TemplateId != aliasTmpl.PropertyId) continue;
                    
                    model.NodeBindId = nodeItem.Id.ToString();
                    model.BindPropertyName = prop.DisplayName;
                    model.PropertyBindId = prop.TemplateId.ToString();
                    // For example, property "Speed" on a child node "Pump" gives "Pump.Speed",
                    // while on the hierarchy's own node it gives just "Speed".
                    model.BindPath = nodeItem.Id != nh.Data.Id ? $"{nodeItem.DisplayName}.{prop.DisplayName}" : model.BindPropertyName;
                }
            }
        }

        private static void FillBindInfo(FullTaskAliasEditModel model, TaskAlias alias, IWebCache webCache)
        {
            model.IsTemplateBinding = false;
            // An alias with no property keeps every bind field null and is shown as unbound.
            if(!alias.PropertyId.HasValue) return;
            
            var node = webCache.FindNodeByProperty(alias.PropertyId.Value);
            if(node == null) return;

            var prop = node.Properties[alias.PropertyId.Value];

            model.NodeBindId = node.Id.ToString();
            model.PropertyBindId = prop.Id.ToString();
            model.BindPropertyName = prop.DisplayName;
            // Unlike the template path, this path always qualifies the path with the owning node's
            // name.
            model.BindPath = $"{node.DisplayName}.{prop.DisplayName}";
        }

        internal static IEnumerable<FullTaskAliasEditModel> CreateFromNode(NodeTaskTemplate taskTemplate, IWebCache cache,
            NodeTask task, NodeHierarchy node, bool isInput, bool innerTemplate = false)
        {
            if(taskTemplate == null) throw new System.ArgumentNullException(nameof(taskTemplate));
            if(taskTemplate.Aliases == null) return null;
            // With no task, the models are built from the template alone and carry no id.
            if(task == null)
                return taskTemplate.Aliases.Where(a => a.IsInput == isInput).Select(a => Create(a)).ToList();

            var result = new List<FullTaskAliasEditModel>();
            // Stored aliases without a template id are dropped; two of the same direction sharing
            // a template id make ToDictionary throw.
            var taskAliasDict = task.Aliases
                .Where(a => a.IsInput == isInput && a.TemplateId != null)
                .ToDictionary(a => a.TemplateId);

            foreach (var aliasTmpl in taskTemplate.Aliases.Where(a => a.IsInput == isInput))
            {
                TaskAlias alias;
                if (!taskAliasDict.TryGetValue(aliasTmpl.Id, out alias))
                {
                    // A template alias with no stored counterpart yields no model, unlike the
                    // no-task path, which yields one for every template alias.
                    continue;
                }

                // создание модели
                var model = Create(aliasTmpl, alias);

                if (aliasTmpl.PropertyId != null)
                {
                    FillTemplateBindInfo(model, alias, node, aliasTmpl, innerTemplate);
                }
                else
                {
                    FillBindInfo(model, alias, cache);
                }
                

                result.Add(model);
            }

            // Models follow the order of the template's aliases.
            return result;
        }
    }
}
