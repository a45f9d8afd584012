using System;
using MinoVel.Core.Common;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Core.Bus.Tree
{
    /// <summary>
    /// Server side of the tree bus: it publishes nodes, answers requests through NodeRequested and
    /// pushes changes tagged with the id of the user who made them.
    /// </summary>
    public interface ITreeServer: IDisposable
    {
        /// <summary>
        /// Идентификатор сервера
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Отображаемое имя сервера
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Отправка вслед за клиентом запроса на публикацию всех нод, 
        /// к которым дал право доступа класс-обработчик
        /// </summary>
        void PublishAllNodes();

        /// <summary>
        /// Публикация доступных нод
        /// </summary>
        /// <param name="nodes">идентификаторы публикуемых нод</param>
        void PublishNodes(Guid[] nodes);

        /// <summary>
        /// Отмена публикации нод
        /// </summary>
        /// <param name="nodeIds">идентификаторы нод, публикацию которых необходимо отменить</param>
        void UnpublishNodes(Guid[] nodeIds);

        /// <summary>
        /// Отмена публикации всех нод,
        /// к которым был дан доступ классу-обработчику
        /// </summary>
        void UnpublishAllNodes();

        /// <summary>
        /// Отправка обновлений дерева
        /// </summary>
        void SendChanges(NodeChange[] changes, Guid userId);

        /// <summary>
        /// Событие возникает при получении запроса на получение дерева конфигурации,
        /// принимающте параметры фильтрации
        /// </summary>
        event EventHandler<TreeRequestArgs> NodeRequested;

        /// <summary>
        /// Событие возникает при получении запроса об обновлении конфигурации
        /// </summary>
        event EventHandler<ChangeNodesRequestArgs> ChangeNodesRequested;
    }
}
