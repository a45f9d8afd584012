using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Common;
using MinoVel.Core.Driver;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Tools;
using Beldeno.Tools;

namespace MinoVel.ChannelHost
{
	/// <summary>
	/// Обертка над драйвером канала - инкапсулирует и взаимодействует с методами, атрибутами и событиями драйвера
	/// </summary>
	internal class DriverWrapper : IDisposable
	{
		#region Вспомогательные

		#region Команды и переменные

		private IChannelLogics _channelInstance;
		private Type _channelType;
		private readonly object _createLocker = new object();
		private readonly object _sourceLocker = new object();
		/// <summary>
		/// Значения, которые передаются каналу, и по которым мы хотим получать обновления
		/// </summary>
		private readonly Dictionary<Guid, PropertyValue> _valuesCache = new Dictionary<Guid, PropertyValue>();
		private readonly Dictionary<Guid, byte> _subscription = new Dictionary<Guid, byte>();
		private readonly ILog _logger;
		private EDllState _dllState;
		private string _lastLoadError;

		/// <summary>
		/// Доменная структура, которую надо передать драйверу, как только он будет создан
		/// </summary>
		private NodeHierarchy _source;

		#endregion

		#endregion

		#region Публичные методы

		/// <summary>
		/// Запущен ли драйвер - при запуске, останове и удалении экземпляра драйвера
		/// </summary>
		public bool IsStarted { get; private set; }

		/// <summary>
		/// Конструктор
		/// </summary>
		public DriverWrapper(ILog logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Добавляет подписки на чтение по переданным идентификаторам значений
		/// </summary>
		public void AddSubscription(IEnumerable<Guid> props)
		{
			List<Guid> subs;
			lock (_subscription)
			{
				_subscription.AddRange(props, p => (byte)255);
				subs = _subscription.Keys.ToList();
			}
			if (_channelInstance != null)
			{
				_channelInstance.SetSubscription(subs);
			}
		}
		/// <summary>
		/// Удаляет подписки на чтение по переданным идентификаторам значений
		/// </summary>
		public void RemoveSubscription(IEnumerable<Guid> props)
		{
			List<Guid> subs;
			lock (_subscription)
			{
				_subscription.RemoveRange(props);
				subs = _subscription.Keys.ToList();
			}
			if (_channelInstance != null)
			{
				_channelInstance.SetSubscription(subs);
			}
		}
		private IEnumerable<Guid> GetSubs()
		{
			lock (_subscription)
			{
				return _subscription.Keys.ToList();
			}
		}

		/// <summary>
		/// Устанавливает структуру объектов, по которой будет работать драйвер - как только драйвер будет
		/// создан, это значение будет передано ему
		/// </summary>
		public void SetStruct(NodeHierarchy hier)
		{
			if (hier == null)
			{
				throw new ArgumentNullException("hier");
			}
			_source = hier;
			if (_channelInstance != null)
			{
				//ситуация - драйвер создан, но не инициализирован новой структурой - инициализируем его ею
				try
				{
					UpdateStructFromCache();
					lock (_sourceLocker)
					{
						_channelInstance.Initialize(_source);
						_channelInstance.SetSources(_source); //чисто для информации
					}
					_channelInstance.SetSubscription(GetSubs());
				}
				catch (Exception exc)
				{
					_logger.Error("Ошибка при передаче структуры объектов каналу", exc);
				}
			}
		}

		/// <summary>
		/// Передает значения драйверу на запись - пишутся только значения новее закэшированных; ответ драйвера
		/// рассылается как переменные или как статистика в зависимости от второго аргумента
		/// </summary>
		public void SetValue(PropertyValue[] vals, bool val)
		{
			var toSet = new List<PropertyValue>();
			lock (_valuesCache)
			{
				//фильтрация - проверяем, что значения имеют последнее обновление - сравниваем с кэшем
				foreach (var v in vals)
				{
					PropertyValue cachedValue;
					if (_valuesCache.TryGetValue(v.PropertyId, out cachedValue) && v.UpdateTime <= cachedValue.UpdateTime)
					{
						continue;
					}
					_valuesCache[v.PropertyId] = v;
					toSet.Add(v);
				}
			}
			if (_channelInstance == null || !toSet.Any())
			{
				return;
			}
			//Записываем все значения
			var res = _channelInstance.ChangeDataValues(toSet);
			if (res != null)
			{
				PropertyValue[] array = res.ToArray();
				_logger.DebugFormat("Произведена запись значений в канал {0}, канал ответил {1}", GetValuesString(vals), GetValuesString(array));
				if (val)
				{
					ChannelLogicsOnVariablesChanged(this, new ValuesChangedArgs(array, null));
				}
				else
				{
					ChannelInstanceOnStatisticsChanged(this, new ValuesChangedArgs(array, null));
				}
			}
			else
			{
				_logger.DebugFormat("Произведена запись значений в канал {0}, канал ничего не ответил", GetValuesString(vals));
			}
		}

		/// <summary>
		/// Возвращает значения из кэша, проходит по всем свойствам и возвращает значение, которое есть в кэше
		/// (или null, если нет, а потом выбирает не null)
		/// </summary>
		public IEnumerable<PropertyValue> GetValues(IEnumerable<Guid> props)
		{
			lock (_valuesCache)
			{
				return props.Select(p => _valuesCache.GetValueOrDefault(p)).WhereNotNull().ToList();
			}
		}

		/// <summary>
		/// Устанавливает библиотеку драйвера для канала - уничтожает текущий драйвер, загружает тип драйвера
		/// и, если канал запущен, создает новый экземпляр драйвера
		/// </summary>
		public DriverStartResult SetChannelLogic(FileDescription file)
		{
			DisposeChannelLogics();
			if (file == null)
			{
				_dllState = EDllState.NotSet;
				return DriverStartResult.ErrorNoDll;
			}
			DriverStartResult res = UpdateDriver(file);
			if (!res.LoadSuccess)
			{
				_dllState = EDllState.LoadError;
				_lastLoadError = res.Error;
				return res;
			}
			_dllState = EDllState.LoadSuccess;
			if (IsStarted)
			{
				return CreateNewChannelLogics();
			}
			if (_channelType == null)
			{
				return DriverStartResult.ErrorNoType;
			}
			return res;
		}

		/// <summary>
		/// Устанавливает, надо ли запускать драйвер
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public DriverStartResult SetIsStarted(bool value)
		{
			if (value == IsStarted)
			{
				return DriverStartResult.Empty;
			}
			if (!value)
			{
				DisposeChannelLogics();
				IsStarted = false;
				return DriverStartResult.Empty;
			}
			IsStarted = true;

			switch (_dllState)
			{
				case EDllState.NotSet:
					return DriverStartResult.ErrorNoDll;
				case EDllState.LoadError:
					return DriverStartResult.GetErrorDllLoad(_lastLoadError);
				case EDllState.LoadSuccess:
					return CreateNewChannelLogics();
				default:
					throw new ArgumentOutOfRangeException();
			}

		}
		#endregion

		#region ChannelLogics

		/// <summary>
		/// Обновляет драйвер - если раньше был драйвер, он уничтожается, и загружается тип нового драйвера
		/// </summary>
		private DriverStartResult UpdateDriver(FileDescription file)
		{
			DisposeChannelLogics();
			if (file == null || file.Content == null)
			{
				return DriverStartResult.ErrorNoDll;
			}
			lock (_createLocker)
			{
				try
				{
					//подгружаем новый драйвер
					_channelType = LoadManager.LoadType<IChannelLogics>(file);
					if (_channelType == null)
					{
						return DriverStartResult.ErrorNoType;
					}
					return new DriverStartResult
					{
						DriverName = _channelType.Name,
						DriverVersion = AssemblyHelper.GetFormattedVersion(_channelType.Assembly)
					};
				}
				catch (Exception ex)
				{
					_lastLoadError = ex.Message;
					_channelType = null;
					return DriverStartResult.GetErrorDllLoad(ex.Message);
				}
			}
		}

		/// <summary>
		/// Создает новый экземпляр драйвера
		/// </summary>
		private DriverStartResult CreateNewChannelLogics()
		{
			DriverStartResult res;
			lock (_createLocker)
			{
				//Уничтожаем старый драйвер
				DisposeChannelLogics();
				try
				{
					//создаем новый драйвер
					if (_channelType == null)
					{
						//тип не загружен - создавать нечего
						return DriverStartResult.ErrorNoType;
					}
					_channelInstance = Activator.CreateInstance(_channelType) as IChannelLogics;
				}
				catch (ReflectionTypeLoadException exp)
				{
					string error = "Ошибка при загрузке драйвера";
					error += ". Причины: ";
					foreach (Exception le in exp.LoaderExceptions)
					{
						error += le.Message + Environment.NewLine;
					}
					_logger.Error(error);
					return DriverStartResult.GetErrorTypeLoad(error);
				}
				catch (Exception exc)
				{
					_logger.Error("Ошибка при загрузке драйвера", exc);
					return DriverStartResult.GetErrorTypeLoad(exc.Message);
				}
				if (_channelInstance == null)
				{
					return DriverStartResult.ErrorNoType;
				}

				//Если удалось создаь драйвер создали - формируем ответ
				res = new DriverStartResult();
				_logger.Info("Канал успешно создан");
				//подписываемся на его события
				lock (_createLocker)
				{
					//подписываемся на события канала
					_channelInstance.VariablesChanged += ChannelLogicsOnVariablesChanged;
					_channelInstance.StatisticsChanged += ChannelInstanceOnStatisticsChanged;
					_channelInstance.SourcesChanged += ChannelInstanceOnSourcesChanged;
					_channelInstance.ChannelChanged += OnChannelStateChanged;
				}


				//Получаем инфу о драйвере - держим лок на случай установки драйвера
				res.DriverName = _channelInstance.GetType().Name;
				//Инициализируем драйвер, если он есть
				try
				{
					UpdateStructFromCache();
					if (_source != null)
					{
						lock (_sourceLocker)
						{
							_channelInstance.Initialize(_source);
							_channelInstance.SetSources(_source);
						}
						_channelInstance.SetSubscription(GetSubs());
					}
				}
				catch (Exception exc)
				{
					_logger.Error("Ошибка инициализации канала", exc);
				}
			}
			return new DriverStartResult
			{
				DriverName = _channelType.Name,
				DriverVersion = AssemblyHelper.GetFormattedVersion(_channelType.Assembly)
			};
		}

		/// <summary>
		/// Обновляет структуру, переданную драйверу, из кэша - берет все переменные, у которых имеется
		/// значение в кэше и обновляет из него - используется перед инициализацией драйвера структурой
		/// </summary>
		private void UpdateStructFromCache()
		{
			if (_source == null)
			{
				return;
			}
			List<NodeProperty> props;
			lock (_sourceLocker)
			{
				props = _source.GetCollectionData().SelectMany(n => n.Properties).ToList();
			}
			lock (_valuesCache)
			{
				foreach (var prop in props)
				{
					var cachedPValue = _valuesCache.GetValueOrDefault(prop.Id);
					if (cachedPValue == null)
					{
						if (prop.Value != null)
						{
							_valuesCache.Add(prop.Id, prop.Value);
						}
					}
					else
					{
						if (prop.Value == null || cachedPValue.UpdateTime > prop.Value.UpdateTime)
							prop.Value = cachedPValue;
					}

				}
			}
		}

		/// <summary>
		/// Уничтожает драйвер - вначале отписывается от событий, потом производит удаление - все безопасно, если драйвера не было
		/// </summary>
		private void DisposeChannelLogics()
		{
			lock (_createLocker)
			{
				if (_channelInstance == null)
				{
					return;
				}
				//отписываемся от событий канала
				_channelInstance.VariablesChanged -= ChannelLogicsOnVariablesChanged;
				_channelInstance.StatisticsChanged -= ChannelInstanceOnStatisticsChanged;
				_channelInstance.SourcesChanged -= ChannelInstanceOnSourcesChanged;
				_channelInstance.ChannelChanged -= OnChannelStateChanged;
				//останавливает драйвер
				_channelInstance.Dispose();
				_channelInstance = null;
			}
		}
		/// <summary>
		/// Обработчик события изменения состояния канала
		/// </summary>
		private void OnChannelStateChanged(object sender, ChannelStateEventArgs e)
		{
			var handler = ChannelChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void ChannelInstanceOnSourcesChanged(object sender, IEnumerable<NodeDomainOperation> e)
		{
			var handler = SourcesChanged;
			if (handler != null)
			{
				handler(this, e.ToArrayIfNot());
			}
		}

		/// <summary>
		/// Внешний обработчик события обновления статистических значений
		/// </summary>
		private void ChannelInstanceOnStatisticsChanged(object sender, ValuesChangedArgs e)
		{
			lock (_valuesCache)
			{
				foreach (var val in e.PropertyValues.WhereNotNull())
				{
					_valuesCache[val.PropertyId] = val;
				}
			}
			var handler = StatisticsChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}
		/// <summary>
		/// событие получения данных от канала - данные пересылаем, подписчики решат, что с ними делать
		/// </summary>
		private void ChannelLogicsOnVariablesChanged(object sender, ValuesChangedArgs e)
		{
			lock (_valuesCache)
			{
				foreach (var val in e.PropertyValues.WhereNotNull())
				{
					_valuesCache[val.PropertyId] = val;
				}
			}
			var handler = VariablesChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		#endregion

		#region Уничтожение

		public void Dispose()
		{
			DisposeChannelLogics();
		}

		#endregion

		#region Events (State)

		/// <summary>
		/// Новые значения, полученные от драйвера
		/// </summary>
		public event EventHandler<ValuesChangedArgs> VariablesChanged;
		/// <summary>
		/// Новые статистические значения, полученные от драйвера
		/// </summary>
		public event EventHandler<ValuesChangedArgs> StatisticsChanged;
		/// <summary>
		/// Новые источники от драйвера
		/// </summary>
		public event EventHandler<NodeDomainOperation[]> SourcesChanged;
		/// <summary>
		/// Событие подключения
		/// </summary>
		public event EventHandler<ChannelStateEventArgs> ChannelChanged;

		#endregion

		private string GetValuesString(PropertyValue[] values)
		{
			int count = values.Count();
			if (count == 1)
			{
				var m = values.ElementAt(0);
				return string.Format("{0}={1}", m.PropertyId, m.ValueContainer.GetString());
			}
			return string.Format("количество {0}", count);
		}
	}
}
