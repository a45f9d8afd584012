using System;

using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Bus.Tree
{
	/// <summary>
	/// Сервер дерева.
	/// </summary>
	public interface ITreeServer : IDisposable
	{
		/// <summary>
		/// Id сервера дерева.
		/// </summary>
		string Id { get; }
		/// <summary>
		/// Имя сервера дерева.
		/// </summary>
		string DisplayName { get; }

		/// <summary>
		/// Клиент подписался.
		/// </summary>
		event EventHandler<ClientSubscribedEventArgs> ClientSubscribed;
		/// <summary>
		/// Клиент подписался на изменения описаний.
		/// </summary>
		event EventHandler<ClientDescriptionSubscribedEventArgs> ClientDescriptionSubscribed;
		/// <summary>
		/// Запрошено изменение узлов.
		/// </summary>
		event EventHandler<NodesChangedEventArgs> ChangeNodesRequested;
		/// <summary>
		/// Опубликованы узлы.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> NodesPublished;
		/// <summary>
		/// Отменена публикация узлов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> NodesUnpublished;
		/// <summary>
		/// Получен запрос на опубликованные узлы.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> GetPublishedNodesResponse;

		/// <summary>
		/// Публикация всех узлов.
		/// </summary>
		void PublishAllNodes();

		/// <summary>
		/// Публикация узлов.
		/// </summary>
		/// <param name="nodes">Идентификаторы узлов.</param>
		void PublishNodes(Guid[] nodes);

		/// <summary>
		/// Отмена публикации узлов.
		/// </summary>
		/// <param name="nodeIds">Идентификаторы узлов.</param>
		void UnpublishNodes(Guid[] nodeIds);

		/// <summary>
		/// Отмена публикации всех узлов.
		/// </summary>
		void UnpublishAllNodes();

		/// <summary>
		/// Отправить значения.
		/// </summary>
		/// <param name="changes">Изменения.</param>
		void SendChanges(NodeChange[] changes);

		/// <summary>
		/// Отправить изменения описаний.
		/// </summary>
		/// <param name="changes">Описание изменений.</param>
		void SendDescriptionChanges(NodeDescriptionChange[] changes);

		/// <summary>
		/// Запрос на получение опубликованных узлов.
		/// </summary>
		void GetPublishedNodesRequest();
	}
}
