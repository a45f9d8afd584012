using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using log4net.Config;

using Beldeno.Tools;

using MinoVel.OuterServer.Models;

using MinoVel.Infrastructure.Communication;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Security;

using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Cache;
using MinoVel.Core.Protocol;

using MinoVel.Entities.Common;

using Unity;

namespace MinoVel.OuterServer
{
	/// <summary>
	/// Сервер, предоставляющий доступ для внешних процессов к базе реального времени
	/// </summary>
	public class OuterServer : ISupplierComponent, IDisposable
	{
		#region Константы

		private const Int32 DEFAULT_TREEPORT = 5500;
		private const Int32 DEFAULT_DATAPORT = 5501;
		private const Int32 QUEUE_CAPACITY = 100;

		#endregion Константы

		#region Поля

		/// <summary>
		/// Предоставляет доступ к функциям протоколирования.
		/// </summary>
		private readonly ILog _logger;

		/// <summary>
		/// Транспорт для подключений по дереву конфигурации
		/// </summary>
		private readonly MwTransport _treeTransport;

		/// <summary>
		/// Транспорт для подключений по данным реального времени
		/// </summary>
		private readonly MwTransport _dataTransport;

		/// <summary>
		/// Управляющие токены
		/// </summary>
		private readonly IEnumerable<Guid> _securityTokens = new List<Guid>
		{
			SecurityConstants.CommonGroup,
			SecurityConstants.NetworkGroup,
			SecurityConstants.MwNetowrkUser
		};

		/// <summary>
		/// Подписки на данные
		/// </summary>
		private readonly MultiDictionary<String, Guid> _subscribes = new MultiDictionary<string, Guid>(false);

		/// <summary>
		/// Порт, который слушает транспорт, отслеживающий дерево
		/// </summary>
		private Int32 _treePort;

		/// <summary>
		/// Порт, который слушает транспорт, отслеживающий данные реального времени
		/// </summary>
		private Int32 _dataPort;

		/// <summary>
		/// Клиент базы реального времени, отслеживающий изменения, установка значений не разрешена
		/// </summary>
		private IDataClient _dataClient;

		/// <summary>
		/// Клиент базы реального времени для передачи команд
		/// </summary>
		private IDataClient _commandClient;

		/// <summary>
		/// Клиент, который обеспечивает доступ к дереву
		/// </summary>
		private ITreeClient _treeClient;

		/// <summary>
		/// Кэш, в котором храняться значения, полученные от базы реального времени и конфигурации
		/// </summary>
		private ICache _cache;

		#endregion Поля

		#region Конструкторы

		public OuterServer()
		{
			// Both transports are built in the constructor so that Initialize can attach handlers
			// and Dispose can detach them even if OnInitializeFinished never ran; only the data
			// transport gets true as its third argument.
			_treeTransport = new MwTransport(Name, "TreeTransport", false) { QueueCapacity = QUEUE_CAPACITY };
			_dataTransport = new MwTransport(Name, "DataTransport", true) { QueueCapacity = QUEUE_CAPACITY };
			_logger = LogManager.GetLogger(Name);
		}

		#endregion Конструкторы

		#region ISupplierComponent implementation

		/// <summary>
		/// Название компонента для логов
		/// </summary>
		public String Name
		{
			get { return "OuterServer"; }
		}

		/// <summary>
		/// Приоритет инициализации компонента
		/// </summary>
		public Int32? InitializePriority
		{
			get { return null; }
		}
			
		/// <summary>
		/// Инициализация компонента
		/// </summary>
		/// <param name="settings">Настройки.</param>
		/// <param name="container">Контейнер.</param>
		public void Initialize(DynamicData settings, IUnityContainer container)
		{
			_logger.InfoFormat("Initialize {0}", Name);

			_treeTransport.MessageReceived += TreeTransportMessageReceived;
			_dataTransport.MessageReceived += DataTransportMessageReceived;

			// A missing TreePort or DataPort setting falls back to 5500 and 5501, so the two ports
			// differ unless the settings make them equal.
			_treePort = settings.GetInt("TreePort") ?? DEFAULT_TREEPORT;
			_dataPort = settings.GetInt("DataPort") ?? DEFAULT_DATAPORT;
		}

		/// <summary>
		/// Вызывается после инициализации всех компонентов
		/// </summary>
		/// <param name="container"></param>
		public void OnInitializeFinished(IUnityContainer container)
		{
			// Cache and bus are resolved here rather than in Initialize because other components
			// may not be registered until every component has initialized.
			_cache = container.Resolve<ICache>();

			var busManager = container.Resolve<IBusManager>();

			// Создаем клиента базы данных реального времени, работающего только для получения сообщений об изменении значений
			_dataClient = busManager.CreateDataClient(Name, ConnectorHandleMessageStrategy.SeparateThread);
			_dataClient.ValuesChanged += OnDataClientValueChanged;
			_dataClient.SubscribeAll(); // Подписка на всё

			// Создаем клиента базы данных реального времени, работающего только для отправки команд
			_commandClient = busManager.CreateCommandClient(Name, ConnectorHandleMessageStrategy.SeparateThread);
			// The command client feeds the same handler as the data client, so a change seen by
			// both may reach a subscribed client twice.
			_commandClient.ValuesChanged += OnDataClientValueChanged;
			_commandClient.SubscribeAll(); // Подписка на всё

			// Создаем клиента дерева узлов
			_treeClient = busManager.CreateTreeClient(Name, ConnectorHandleMessageStrategy.SeparateThread);
			_treeClient.NodesChanged += OnNodesChanged;
			_treeClient.SubscribeAll(ENodeContent.Map); // Подписка на всё

			// Запускаем ожидание новых подключений
			_treeTransport.Start(_treePort);
			_dataTransport.Start(_dataPort);

			_logger.InfoFormat("{0} created", Name);
		}

		#endregion ISupplierComponent implementation

		#region TreeTransport processing

		/// <summary>
		/// Разбор сообщений, отправленных транспортом, отслеживающим дерево.
		/// </summary>
		private void TreeTransportMessageReceived(Object sender, TransportMessageReceivedEventArgs e)
		{
			var message = e.Message;
			switch (message.Type)
			{
				case "Subscribe":
					// Every Subscribe on the tree port rebuilds the whole tree from the cache,
					// filtered by the fixed security tokens, and sends it as one
					// SubscribeResponse.
					var nodes = _cache.GetObjects(_securityTokens).Select(n => NodeDesc.CreateFromCache(n)).ToList();
					_logger.InfoFormat("Subscribe Tree: result = {0}, answer to {1}", nodes.Count, e.ServerId);
					_treeTransport.Send(e.ServerId, new NetworkMessage("SubscribeResponse",
						new DynamicData("Tree", nodes)));
					break;
				case "Unsubscribe":
					_logger.InfoFormat("Unsubscribe Tree from {0}", e.ServerId);
					// Unsubscribe on the tree port closes the client's connection instead of just
					// dropping a subscription.
					_treeTransport.CloseConnection(e.ServerId);
					break;
			}
		}

		#endregion TreeTransport processing

		#region DataTransport processing

		/// <summary>
		/// Разбор сообщений, отправленных транспортом, отслеживающим данные.
		/// </summary>
		private void DataTransportMessageReceived(Object sender, TransportMessageReceivedEventArgs e)
		{
			var messageType = e.Message.Type;
			switch (messageType)
			{
				case "Subscribe":
					var message = e.Message;
					// A Subscribe or Unsubscribe without data is ignored and gets no response.
					if (message.Data == null)
						return;
					
					// The IDs are copied into a list so the same sequence is used both for
					// registering subscriptions and for reading current values.
					var idList = message.Data.GetCollection<Guid>("IDList").ToList();
					var propValues = Subscribe(e.ServerId, idList).ToList();

					_logger.InfoFormat("Subscribe Data: {0}, result = {1}, answer to {2}.", idList.Count, propValues.Count, e.ServerId);
					_dataTransport.Send(e.ServerId, new NetworkMessage("SubscribeResponse", 
						new DynamicData("PropertyValues", propValues)));

					break;
				case "Unsubscribe":
					var message1 = e.Message;
					if (message1.Data == null)
						return;

					var idList1 = message1.Data.GetCollection<Guid>("IDList").ToList();
					Unsubscribe(e.ServerId, idList1);
					_logger.InfoFormat("Unsubscribe Data from {0}, {1} items.", e.ServerId, idList1.Count);

					break;
			}
		}

		/// <summary>
		/// Обработка подписок
		/// </summary>
		/// <param name="serverId">Клиент</param>
		/// <param name="propIds">Свойства, по которым ушла подписка.</param>
		private IEnumerable<PropertyValue> Subscribe(String serverId, IEnumerable<Guid> propIds)
		{
			// The lock covers only the table update; reading current values from the cache happens
			// outside it so that change notifications are not held up.
			lock (_subscribes.SyncRoot)
			{
				// Обработка подписок, новые подписки путем объединения коллекций
				foreach (var id in propIds)
					_subscribes.Add(serverId, id);
			}

			// Получение текущих данных для клиента.
			var result = _cache.GetValues(propIds);
			return result;
		}

		/// <summary>
		/// Обработка подписок
		/// </summary>
		/// <param name="serverId">Клиент</param>
		/// <param name="propIds">Свойства, по которым ушла подписка.</param>
		private void Unsubscribe(String serverId, IEnumerable<Guid> propIds)
		{
			lock (_subscribes.SyncRoot)
			{
				// Обработка подписок
				foreach (var id in propIds)
					_subscribes.Remove(serverId, id);
			}
		}

		/// <summary>
		/// Событие, сообщающее об изменении значений кэша.
		/// </summary>
		/// <param name="sender">Источник события.</param>
		/// <param name="e">Параметры события.</param>
		private void OnDataClientValueChanged(Object sender, ValuesChangedArgs e)
		{
			var propertyValues = new Dictionary<String, List<PropertyValue>>();
			// The table is only read under the lock; sending happens after it is released so slow
			// transport sends do not block Subscribe or Unsubscribe.
			lock (_subscribes.SyncRoot)
			{
				// отправляем только тем, кто подписался
				foreach (var propertyValue in e.PropertyValues)
				{
					// Looks up the clients by property ID, the second key; a property nobody
					// subscribed to yields no clients and is dropped.
					foreach (var clientId in _subscribes.GetValuesBySecondKey(propertyValue.PropertyId))
						propertyValues.AddOrUpdateCollection(clientId, propertyValue);
				}
			}
			foreach (var clientMsg in propertyValues)
			{
				var propsData = new DynamicData { { "PropertyValues", clientMsg.Value } };
				// propsData always holds the one PropertyValues entry, so this check lets every
				// grouped client through.
				if (propsData.Count > 0)
					_dataTransport.Send(clientMsg.Key, new NetworkMessage("PropertyValueChanged", propsData));
			}
		}

		#endregion DataTransport processing

		#region TreeClient processing

		/// <summary>
		/// Обработка изменений в дереве конфигурации.
		/// </summary>
		/// <param name="sender">Отправитель.</param>
		/// <param name="e">Аргументы.</param>
		private void OnNodesChanged(Object sender, NodesChangedArgs e)
		{
		}

		#endregion TreeClient processing

		#region IDisposable implementation

		/// <summary>
		/// Выполняет задачи, определяемые приложением, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
		/// </summary>
		/// <filterpriority>2</filterpriority>
		public void Dispose()
		{
			// Handlers are detached before disposal so no message is handled by a transport being
			// torn down; bus clients and their handlers are left attached.
			_treeTransport.MessageReceived -= TreeTransportMessageReceived;
			_treeTransport.Dispose();
			_dataTransport.MessageReceived -= DataTransportMessageReceived;
			_dataTransport.Dispose();
		}

		#endregion IDisposable implementation
	}
}
