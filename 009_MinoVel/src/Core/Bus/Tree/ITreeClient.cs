using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Tree.TreeProtocol;

namespace MinoVel.Core.Bus.Tree
{
    /// <summary>
    /// Client side of the configuration tree bus; every request returns a task that completes with
    /// a TreeResponse.
    /// </summary>
    public interface ITreeClient:IDisposable
    {
        /// <summary>
        /// Запрос определенных типов нод конфигурации
        /// </summary>
        /// <param name="content">тип запрашиваемых нод (Folder / Object...)</param>
        /// <param name="branch">необходимость получения нод нижних уровней иерархии</param>
        /// <param name="tags">дополнительно указывают типы нод, которые необходимо получить
        /// кроме указанных в content</param>
        /// <returns>Результат выполнения запроса</returns>
        Task<TreeResponse> RequestNodes(ENodeContent content, bool branch, params string[] tags);

        /// <summary>
        /// Запрос конфигурации, шаблонов, пресентаций
        /// </summary>
        /// <param name="reqItems">позиции запрашиваемых данных</param>
        /// <returns>Результат выполнения запроса</returns>
        Task<TreeResponse> RequestEntities(params TreeRequestItemBase[] reqItems);

        /// <summary>
        /// Запрос конфигурации, шаблонов, пресентаций
        /// </summary>
        /// <param name="reqItems">позиции запрашиваемых данных</param>
        /// <returns>Результат выполнения запроса</returns>
        Task<TreeResponse> RequestEntities(IEnumerable<TreeRequestItemBase> reqItems);
        
        /// <summary>
        /// Запрос конфигурации, шаблонов, пресентаций
        /// </summary>
        /// <param name="token">токен отмены запроса</param>
        /// <param name="reqItems">позиции запрашиваемых данных</param>
        /// <returns>Результат выполнения запроса</returns>
        Task<TreeResponse> RequestEntities(CancellationToken token, params TreeRequestItemBase[] reqItems);

        /// <summary>
        /// Подписка на обновление нод
        /// </summary>
        /// <param name="subscribeType">необходимый тип нод(только атрибуты, только конфигурации)</param>
        /// <param name="hierarchyPath">путь иерархии, по которому необходимо подписаться</param>
        void SubscribeBranch(ENodeContent subscribeType, string hierarchyPath);
        
        /// <summary>
        /// Подписка на обновление нод
        /// </summary>
        /// <param name="subscribeType">необходимый тип нод(только атрибуты, только конфигурации)</param>
        /// <param name="nodes">идентификаторы нод, по которым необходимо подписаться</param>
        void SubscribeNodes(ENodeContent subscribeType, Guid[] nodes);            
        
        /// <summary>
        /// Подписка на обновление всех нод
        /// </summary>
        void SubscribeAll(ENodeContent subscribeType);

        /// <summary>
        /// Отправка на сервер запроса об обновлении нод
        /// </summary>
        /// <param name="changes">обновляемые ноды</param>
        /// <param name="userId">пользователь, обновивший данные</param>
        void SendChangeRequest(NodeDomainOperation[] changes, Guid userId = default(Guid));
        
        /// <summary>
        /// Отправка на сервер запроса об обновлении ноды
        /// </summary>
        /// <param name="change">обновляемая нода</param>
        /// <param name="userId">пользователь, обновивший данные</param>
        void SendChangeRequest(NodeDomainOperation change, Guid userId = default(Guid));

        /// <summary>
        /// Идентификатор клиента
        /// </summary>
        string Id { get; }
        
        /// <summary>
        /// Отображаемое имя клиента
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Событие возникает при получении обновления конфигурации
        /// </summary>
        event EventHandler<NodesChangedArgs> NodesChanged; 
        
        /// <summary>
        /// Запрос на отмену подписки на указанные ноды
        /// </summary>
        /// <param name="nodes">идентификаторы нод</param>
        void Unsubscribe(Guid[] nodes);
        
        /// <summary>
        /// Отмена всех подписок
        /// </summary>
        void UnsubscribeAll();
    }
}
