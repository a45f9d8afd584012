using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Unity;

namespace MinoVel.ChannelHost
{
	/// <summary>
	/// Менеджер каналов - создает каналы и удаляет их при необходимости. Получает новые каналы с сервера
	/// </summary>
	public sealed class ChannelManager : ISupplierComponent, IDisposable
	{
		/// <summary>
		/// Имя компонента, которое регистрируется в системе
		/// </summary>
		private const string InternalName = "ChannelManager";
		/// <summary>
		/// Каналы по их идентификаторам - каждый канал лежит в папке
		/// </summary>
		private readonly Dictionary<Guid, SupplierChannel> _channels = new Dictionary<Guid, SupplierChannel>();
		/// <summary>
		/// Логгер
		/// </summary>
		private readonly ILog _logger = LogManager.GetLogger("ChannelManager");
		/// <summary>
		/// Unity контейнер
		/// </summary>
		private IUnityContainer _unityContainer;
		/// <summary>
		/// Клиент дерева данных
		/// </summary>
		private Core.Bus.Tree.ITreeClient _treeClient;
		/// <summary>
		/// Безопасный режим - каналы не создаются
		/// </summary>
		private bool _safe;

		/// <summary>
		/// Инициализация менеджера
		/// </summary>
		public void Initialize(DynamicData settings, IUnityContainer container)
		{
			_safe = settings.GetBoolOrFalse("safemode");
		}

		/// <summary>
		/// Инициализация менеджера - вызывается после остальных менеджеров
		/// </summary>
		public async void OnInitializeFinished(IUnityContainer container)
		{
			_unityContainer = container;
			//получение клиента дерева данных от менеджера шины
			var busManager = container.Resolve<IBusManager>();
			_treeClient = busManager.CreateTreeClient(InternalName, ConnectorHandleMessageStrategy.SeparateThread);
			_treeClient.NodesChanged += OnNodesChanged;
			InitializeStruct(await _treeClient.RequestNodes(ENodeContent.FullNode, true, "$ChannelFolder"));
		}

		private void InitializeStruct(Core.Bus.Tree.TreeProtocol.TreeResponse response)
		{
			if (_safe)
			{
				return;
			}
			var nodes = response.GetNodes();
			//получаем папку(ии) с каналами
			var channelFolder = nodes.FirstOrDefault(n => n.HasTag("$ChannelFolder"));
			if (channelFolder == null)
			{
				return;
			}
			//подписываемся на обновления в папке с каналами
			_treeClient.SubscribeBranch(ENodeContent.FullNode, channelFolder.HierarchyPath);
			//Получаем список каналов
			var hier = NodeHierarchy.CreateHierarchy(nodes, channelFolder);
			foreach (var childFolders in hier.Children)
			{
				if (childFolders.Data.HasTag("$Channel"))
				{
					TryAddChannel(childFolders);
				}
			}
		}

		private void OnNodesChanged(object sender, Core.Bus.Tree.NodesChangedArgs e)
		{
			if (_safe)
			{
				return;
			}
			//получаем новые и удаляем каналы
			var changes = e.Data.Where(d => d.Node.HasTag("$Channel") && (d.NodeChangeType == EChangeType.Add
			                                                              || d.NodeChangeType == EChangeType.Delete));
			foreach (var change in changes)
			{
				if (change.NodeChangeType == EChangeType.Add)
				{
					TryAddChannel(change.Node);
				}
				if (change.NodeChangeType == EChangeType.Delete)
				{
					TryRemoveChannnel(change.Node.Id);
				}
			}
		}

		/// <summary>
		/// Имя компонента, которое регистрируется в системе
		/// </summary>
		public string Name { get { return InternalName; } }
		/// <summary>
		/// Приоритет инициализации - null значит    независимость 
		/// </summary>
		public int? InitializePriority { get { return null; } }

		/// <summary>
		/// Создание и добавление нового канала
		/// </summary>
		private void TryAddChannel(NodeHierarchy channelInfo)
		{
			lock (_channels)
			{
				SupplierChannel channel;
				if (!_channels.TryGetValue(channelInfo.Id, out channel))
				{
					_logger.InfoFormat("Добавляем канал {0}", channelInfo.Data.DisplayName);
					channel = new SupplierChannel();
					channel.Initialize(_unityContainer, channelInfo);
					_channels.Add(channel.ChannelId, channel);
				}
				else
				{
					_logger.InfoFormat("Канал {0} уже существует. Не добавляем.", channelInfo.Data.DisplayName);
				}
			}
		}
		/// <summary>
		/// Создание и добавление нового канала
		/// </summary>
		private void TryAddChannel(Node channelInfo)
		{
			lock (_channels)
			{
				SupplierChannel channel;
				if (!_channels.TryGetValue(channelInfo.Id, out channel))
				{
					_logger.InfoFormat("Добавляем канал {0}", channelInfo.DisplayName);
					channel = new SupplierChannel();
					channel.Initialize(_unityContainer, channelInfo);
					_channels.Add(channel.ChannelId, channel);
				}
				else
				{
					_logger.InfoFormat("Канал {0} уже существует. Не добавляем.", channelInfo.DisplayName);
				}
			}
		}
		/// <summary>
		/// Удаление канала из списка
		/// </summary>
		private void TryRemoveChannnel(Guid id)
		{
			lock (_channels)
			{
				SupplierChannel channel;
				if (!_channels.TryGetValue(id, out channel))
				{
					return;
				}
				_logger.InfoFormat("Удаляем канал {0}", channel.DisplayName);
				_channels.Remove(id);
				channel.Dispose();
			}
		}

		/// <summary>
		/// Возвращает количество каналов
		/// </summary>
		public int GetChannelsCount()
		{
			return _channels.Values.Count;
		}

		#region Dispose
		public void Dispose()
		{
			lock (_channels)
			{
				foreach (var channel in _channels)
				{
					channel.Value.Dispose();
				}
				_channels.Clear();
			}

			if (_treeClient != null)
			{
				_treeClient.NodesChanged -= OnNodesChanged;
				_treeClient.Dispose();
			}
		}

		#endregion
	}
}
