using MinoVel.Core.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Entities.Interfaces;
using MinoVel.Service.Interfaces;
using Beldeno.Tools;

// ReSharper disable once CheckNamespace
namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Базовая модель задачи
    /// </summary>
    public abstract class TaskEditModel
    {
        /// <summary>
        /// Идентификатор задачи
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Оригинальный идентификатор шаблона задачи тега
        /// </summary>
        public System.Guid OriginalTemplateId { get; set; }

        /// <summary>
        /// Идентификатор шаблона задачи тега
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// Следует ли выполнить непосредственно при редатировании
        /// </summary>
        public bool RunAtEdit { get; set; }

        /// <summary>
        /// Следует ли всегда выполнять (переопределение выполнения последовательности задач)
        /// </summary>
        public bool AlwaysRun { get; set; }

        /// <summary>
        /// Назначение строкового представления по умолчанию
        /// </summary>
        /// <returns>Строковое представление класса</returns>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Результирующая модель задачи
    /// </summary>
    public class TaskEditResult : TaskEditModel
    {
        /// <summary>
        /// Задача новая
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// Задача была удалена
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Шаблон задачи если используется измененный шаблон
        /// </summary>
        public FbTemplate OriginalTemplate { get; set; }
        /// <summary>
        /// Входные аргументы
        /// </summary>
        public IEnumerable<TaskAliasEditResult> InputAliases { get; set; }
        /// <summary>
        /// Выходные аргументы
        /// </summary>
        public IEnumerable<TaskAliasEditResult> OutputAliases { get; set; }
        
        /// <summary>
        /// Атрибуты
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Attributes { get; set; }


        /// <summary>
        /// Получение всех аргументов, как входных так и выходных
        /// </summary>
        /// <returns>Список аргументов</returns>
        public IEnumerable<TaskAliasEditResult> GetAllAlises()
        {
            var result = new List<TaskAliasEditResult>();

            if (InputAliases != null)
            {
                result.AddRange(InputAliases);
            }

            if (OutputAliases != null)
            {
                result.AddRange(OutputAliases);
            }

            return result;
        }
    }

    /// <summary>
    /// Полная модель задачи
    /// </summary>
    public class FullTaskEditModel : TaskEditModel
    {
        /// <summary>
        /// Входные аргументы
        /// </summary>
        public IEnumerable<FullTaskAliasEditModel> InputAliases { get; set; }

        /// <summary>
        /// Выходные аргументы
        /// </summary>
        public IEnumerable<FullTaskAliasEditModel> OutputAliases { get; set; }

        /// <summary>
        /// Имя оригинального шаблона
        /// </summary>
        public string TemplateName { get; set; }

        /// <summary>
        /// Есть ли необходимость скрыть задачу (привязки свойств у шаблонных тегов)
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Создание полной модели задачи тега
        /// </summary>
        /// <param name="taskTemplate">Шаблон задачи тега</param>
        /// <param name="nativeTmpls">Оригинальные шаблоны' </param>
        /// <param name="cache">Веб кеш для получения привязанных свойств</param>
        /// <param name="task">Сущность задачи тега</param>
        /// <param name="hier">Иерархия узлов </param>
        /// <param name="innerTemplate">Внутренний шаблон (привязка свойств по id свойства шаблона, а не свойства объекта</param>
        /// <returns>Полная модель задачи</returns>
        private static FullTaskEditModel Create(NodeTaskTemplate taskTemplate,
            Dictionary<System.Guid, string> nativeTmpls, IWebCache cache, NodeTask task, NodeHierarchy hier, bool innerTemplate)
        {
            return new FullTaskEditModel
            {
                Id = task != null ? task.Id.ToString() : string.Empty,
                TemplateId = taskTemplate.Id.ToString(),
                AlwaysRun = taskTemplate.AlwaysRun,
                Description = taskTemplate.Description,
                DisplayName = taskTemplate.DisplayName,
                TemplateName = FullNodeEditModel.GetTemplateName(cache, nativeTmpls, taskTemplate.OriginalTemplateId),
                Hidden = !string.IsNullOrEmpty(taskTemplate.GetTmplAttrValueString("PropertyLink")),
                OriginalTemplateId = taskTemplate.OriginalTemplateId,
                RunAtEdit = taskTemplate.RunAtEdit,
                InputAliases = (FullTaskAliasEditModel.CreateFromNode(taskTemplate, cache, task,
                        hier, true, innerTemplate) ?? Enumerable.Empty<FullTaskAliasEditModel>())
                    .OrderBy(a => a.DisplayName, new System.NumberedStringComparer(false)),
                OutputAliases = (FullTaskAliasEditModel.CreateFromNode(taskTemplate, cache, task,
                        hier, false, innerTemplate) ?? Enumerable.Empty<FullTaskAliasEditModel>())
                    .OrderBy(a => a.DisplayName, new System.NumberedStringComparer(false))
            };
        }

        /// <summary>
        /// Создание всех полных моделей задач для указанного тега на основе его шаблона
        /// </summary>
        /// <param name="node">Сущность объекта дерева</param>
        /// <param name="fullObj">Иерархия объектов дерева</param>
        /// <param name="template">Шаблон тега предоставляющий задачи</param>
        /// <param name="canEditTemplate">Может ли пользователь редактировать шаблон</param>
        /// <param name="nativeTmpls">Реестр оригинальных шаблонов</param>
        /// <param name="cache">Веб кеш для получения привязанных свойств</param>
        /// <param name="innerTemplate">Есть ли необходимость рассматривать шаблоны как внутренние, т.е. привязки в шаблонах по идентификтору свойства, а не предка объекта</param>
        /// <returns>Полная модель</returns>
        internal static IEnumerable<FullTaskEditModel> CreateCollection(Node node, NodeHierarchy fullObj, INodeTemplate template, bool canEditTemplate,
            Dictionary<System.Guid, string> nativeTmpls, IWebCache cache, bool innerTemplate = false)
        {
            // No template or no task templates gives an empty array, never null.
            if (template == null || template.TaskTemplates == null) return new FullTaskEditModel[0];

            // Tasks without a template id are left out. ToDictionary throws if two tasks share a
            // template id.
            var xTasks = node.Tasks == null
                ? new Dictionary<System.Guid, NodeTask>()
                : node.Tasks.Where(t => t.TemplateId != null)
                    .ToDictionary(t => t.TemplateId.Value);

            var result = new List<FullTaskEditModel>();
            // One model is produced per task template in template order, even when the node has no
            // matching task; then task is null and the model has an empty id.
            foreach (var taskTmpl in template.TaskTemplates)
            {   
                NodeTask task;
                xTasks.TryGetValue(taskTmpl.Id, out task);
                result.Add(Create(taskTmpl, nativeTmpls, cache, task, fullObj, innerTemplate));
            }

            return result;
        }
    }
}
