using System;

using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Bus.Tree
{
	#region TreeClient
	/// <summary>
	/// Клиент дерева.
	/// </summary>
	/// <remarks>
	/// Прокси для клиента.
	/// </remarks>
	public interface ITreeClient : IDisposable
	{
		/// <summary>
		/// Id клиента.
		/// </summary>
		string Id { get; }
		/// <summary>
		/// Имя клиента.
		/// </summary>
		string DisplayName { get; }
		/// <summary>
		/// Подписка.
		/// </summary>
		/// <param name="subscribeType">Тип подписки.</param>
		/// <param name="nodes">Список узлов для подписки.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void Subscribe(ESubscribeType subscribeType, Guid[] nodes, DynamicData additionalInfo = null);

		/// <summary>
		/// Подписка на всё.
		/// </summary>
		/// <param name="subscribeType">Тип подписки.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void SubscribeAll(ESubscribeType subscribeType, DynamicData additionalInfo = null);
		/// <summary>
		/// Подписка для обновления описаний.
		/// </summary>
		/// <param name="additionalInfo">Дополнительная информация для подписки.</param>
		/// <remarks>
		/// Подписка в следствии которой будут обновляться описания переменных и структура самого дерева.
		/// </remarks>
		void SubscribeForDescription(DynamicData additionalInfo = null);

		/// <summary>
		/// Событие обновления данных.
		/// </summary>
		event EventHandler<NodesChangedEventArgs> NodesChanged;
		/// <summary>
		/// Событие обновления описаний.
		/// </summary>
		event EventHandler<NodeDescriptionsChangedEventArgs> NodeDescriptionsChanged;

		/// <summary>
		/// Событие публикации узлов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> NodesPublished;

		/// <summary>
		/// Событие отмены публикации узлов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> NodesUnpublished;

		/// <summary>
		/// Событие ответа на запрос опубликованных узлов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> GetPublishedNodesResponse;

		/// <summary>
		/// Отправить запрос изменения узлов.
		/// </summary>
		/// <param name="changes">Перечень изменений.</param>
		/// <param name="additionalInfo">Дополнительная информация для обновления.</param>
		void SendChangeRequest(NodeChange[] changes, DynamicData additionalInfo = null);

		/// <summary>
		/// Запрос на получение опубликованных узлов.
		/// </summary>
		void GetPublishedNodesRequest();
	}
	#endregion
}
