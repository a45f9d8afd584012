using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Интерфейс дополнения для обновления иерархии наследования шаблонов.
    /// </summary>
    internal interface ITemplateUpdater
    {
        /// <summary>
        /// Обновление иерархии дочерних нод.
        /// </summary>
        bool UpdateChildren(NodeTemplate template, NodeTemplate source);
        /// <summary>
        /// Создание экземпляра ноды.
        /// </summary>
        NodeTemplateInstance CreateNodeInstance(NodeTemplate template);

        /// <summary>
        /// Обновление иерархии дочерних задач.
        /// </summary>
        bool UpdateTasks(FbTemplate template, NodeTemplate source);
        /// <summary>
        /// Создание экземпляра задачи.
        /// </summary>
        NodeTaskTemplate CreateTaskInstance(FbTemplate template);

        /// <summary>
        /// Обновление иерархии шаблонов представлений.
        /// </summary>
        bool UpdatePresentations(PresentationTemplate template, NodeTemplate source);
        /// <summary>
        /// Создание экземпляра представления.
        /// </summary>
        NodePresentationTemplate CreatePresInstance(PresentationTemplate template);
    }
}
