/*
 * Collects audit events and saves them through a repository on a worker thread. The sources are
 * value changes made by a user on the command and data bus clients, node changes on the tree
 * client, and events registered through the event server. Handlers copy each batch into the shared
 * `_eventsQueue` list and forward it at once with `SendEvents`. A background thread then turns the
 * list into a `SaveEventsTask` every 60 seconds, while history requests become
 * `EventsRequestTask`s. Both kinds go into `_tasks`, which `DoWork` runs one at a time against the
 * current repository. `Initialize` must run before `OnInitializeFinished`, which loads the
 * property-to-node map, subscribes to tree changes and only then starts the threads.
 */
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Data;
using MinoVel.Core.Common;
using MinoVel.EventLogging.Tasks;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using log4net;
using System.Text;
using System.Threading.Tasks;
using Beldeno.Tools;
using MinoVel.Entities;

namespace MinoVel.EventLogger
{
    public class EventLogger : ISupplierComponent, IDisposable
    {
        #region Поля

        private readonly ILog _logger = LogManager.GetLogger("EventLogger");

        /// <summary>
        /// Events not yet saved. Handlers append to this list under a lock on the list itself, and
        /// `CreateSaveEventsTask` drains it under the same lock.
        /// </summary>
        private readonly List<EventDesc> _eventsQueue = new List<EventDesc>();

        /// <summary>
        /// Repository work waiting to run, in arrival order. It is guarded by locking the queue
        /// itself, and only `DoWork` dequeues from it.
        /// </summary>
        private readonly Queue<EventDataBaseTask> _tasks = new Queue<EventDataBaseTask>();

        private readonly object _repoLocker = new object();

        /// <summary>
        /// Manual-reset signal for `DoWork`. `InsertTask` sets it, and it is reset only when the
        /// worker finds `_tasks` empty, so it stays signalled while tasks remain.
        /// </summary>
        private readonly ManualResetEvent _msgEvent = new ManualResetEvent(false);

        /// <summary>
        /// Maps a property id to the id of the node that owns it. `InitPropDictionary` builds it,
        /// `OnNodesChanged` keeps it current and `OnValuesChanged` reads it, all under
        /// `_propLocker`.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _props = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Maps a property id to the Guid in its "PropertyLink" attribute; `OnValuesChanged` uses
        /// that Guid as the alarm id of an acknowledgement event.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _linkedProps = new Dictionary<Guid, Guid>(); 

        private readonly object _propLocker = new object();

        /// <summary>
        /// Command and data clients both feed `OnValuesChanged`: the command client on the bus
        /// thread, the data client on its own thread, so the handler can run concurrently from
        /// both.
        /// </summary>
        private IDataClient _commandClient;

        private IDataClient _dataClient;

        private ITreeClient _treeClient;

        private IEventServer _eventServer;




        /// <summary>
        /// Минимальный интервал для сохранения событий
        /// </summary>
        private const int MIN_EVENT_SAVE = 60000;


        /// <summary>
        /// Репозиторий данных
        /// </summary>
        private IEventLogRepository _currentRepository;
        /// <summary>
        /// Resolved from the container in `InitializeRepoManager`; `GetRepository` asks it for a
        /// new repository whenever the current one is missing or closed.
        /// </summary>
        private IRepositoryManager<IEventLogRepository> _repositoryManager;

        private PropertyStorage _preferenceManager;

        /// <summary>
        /// Поток обработки записи событий
        /// </summary>
        private Thread _eventSaveThread;

        /// <summary>
        /// Loop flag for both threads. It is set in `InitializeThreads` and cleared in `Dispose`.
        /// </summary>
        private bool _work;


        /// <summary>
        /// Главный поток
        /// </summary>
        private Thread _mainThread;

        #region Настройки

        private int? _archPeriod;

        private int _archInterval;

        private string _connectionString;

        //Период хранения событий в днях
        private int _archCleanPeriod;

        //Кол-во событий после которых необходимо произвести архивирование
        private int _archCountLsatSave;

        #endregion

        #endregion

        #region IInitializable methods

        /// <summary>
        /// The order matters: `InitializePreferenceManager` builds its storage on `_dataClient`, so
        /// `InitializeBusConnectors` must run first.
        /// </summary>
        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            InitializeRepoManager(container);
            InitializeBusConnectors(container);
            InitializePreferenceManager();
        }

        private void InitializeRepoManager(IUnityContainer container)
        {
            _logger.Info("Создание менеджера подключений");

            // A resolution failure is rethrown wrapped, keeping the container's exception as the
            // inner one, so initialization stops here.
            try
            {
                _repositoryManager = container.Resolve<IRepositoryManager<IEventLogRepository>>();
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при создании менеджера подключений", e);
            }

            _logger.Info("Создание менеджера подключений прошло успешно");
        }

        private void InitializeBusConnectors(IUnityContainer container)
        {
            var busManager = container.Resolve<IBusManager>();

            _commandClient = busManager.CreateCommandClient(Name, ConnectorHandleMessageStrategy.BusThread);
            _commandClient.ValuesChanged += OnValuesChanged;
            // Subscribes to everything; `OnValuesChanged` then skips values that carry no user id.
            _commandClient.SubscribeAll();

            _dataClient = busManager.CreateDataClient(Name, ConnectorHandleMessageStrategy.SeparateThread);
            _dataClient.ValuesChanged += OnValuesChanged;
            _dataClient.SubscribeAll();

            //EventServer
            _eventServer = busManager.CreateEventServer(Name, ConnectorHandleMessageStrategy.BusThread);
            // Registered events are queued and rebroadcast by `OnEventRegister`; history requests
            // are turned into worker tasks by `OnEventsRequested`.
            _eventServer.EventsRegisterRequesting += OnEventRegister;
            _eventServer.EventsRequested += OnEventsRequested;
            _eventServer.PublishAllNodeEvents();
        }

        private void InitializePreferenceManager()
        {
            // Registers the setting names on a storage backed by the data client;
            // `PreferenceChanged` receives its change notifications.
            _preferenceManager = new PropertyStorage(_dataClient);

            _preferenceManager.RegisterProperty("ArchPeriod");
            _preferenceManager.RegisterProperty("ArchInterval");
            _preferenceManager.RegisterProperty("ArchCleanPeriod");
            _preferenceManager.RegisterProperty("ConnectionString");
            _preferenceManager.RegisterProperty("ArchCountLastSave");
            _preferenceManager.RegisterProperty("ArchQueueCount");
            _preferenceManager.RegisterProperty("ArchDataBaseCapacity");
            _preferenceManager.RegisterProperty("ArchLogCapacity");

            _preferenceManager.ValuesChanged += PreferenceChanged;
        }

        private void InitializeThreads()
        {
            // `_work` must be true before the threads start, otherwise both loops would exit at
            // once.
            _work = true;

            // The save thread is a background thread and does not keep the process alive. The task
            // thread is a foreground thread, so the process waits until `DoWork` has drained
            // `_tasks`.
            _eventSaveThread = new Thread(DoSaveEvents) { IsBackground = true, Name = "EventLoggerDataSave" };
            _eventSaveThread.Start();

            new Thread(DoWork) { IsBackground = false, Name = "EventLogMainThread" }.Start();
        }

        #endregion

        #region Tree event handling

        /// <summary>
        /// The property map is loaded before `NodesChanged` is attached, and the threads start only
        /// after both, so no save or request task runs before the map exists.
        /// </summary>
        public async void OnInitializeFinished(IUnityContainer container)
        {
            var busManager = container.Resolve<IBusManager>();

            //TreeConnector
            _treeClient = busManager.CreateTreeClient(Name, ConnectorHandleMessageStrategy.SeparateThread);
            await InitPropDictionary();

            _treeClient.NodesChanged += OnNodesChanged;
            _treeClient.SubscribeAll(ENodeContent.Map);

            InitializeThreads();
        }

        /// <summary>
        /// Fills `_props` and `_linkedProps` from one request for every node with `Map` content.
        /// `Add` throws if a property id appears twice, unlike the `AddOrUpdate` used later for
        /// live changes.
        /// </summary>
        private async Task InitPropDictionary()
        {
            _logger.Info(
                "Загрузка свойств объектов");
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var items = new List<TreeRequestItemBase>()
            {
                new AllNode(ENodeContent.Map)
            };

            var result = await _treeClient.RequestEntities(items);

            var getNodesResult = result.GetNodes();

            lock (_propLocker)
            {
                foreach (var node in getNodesResult)
                {
                    // Skips nodes with a null or empty property list and nodes tagged as user
                    // sessions, so their properties are never logged.
                    if ((node.Properties != null) && node.Properties.Any() && !node.HasTag("$UserSession") && !node.HasTag("UserSession"))
                    {
                        foreach (var property in node.Properties)
                        {
                            _props.Add(property.Id, node.Id);

                            if (property.HasAttr("PropertyLink"))
                            {
                                var link = property.GetAttrValue<Guid>("PropertyLink");

                                // The attribute value is a nullable Guid; a missing value and
                                // `Guid.Empty` both count as no link.
                                if (link!= null && link != Guid.Empty)
                                {
                                    _linkedProps.Add(property.Id, link.Value);
                                }
                            }
                                
                        }


                           
                    }
                }
            }

            stopwatch.Stop();
            // Integer division gives whole seconds, truncated; for example, 2500 ms is logged as
            // 2.
            _logger.Info(string.Format("Загрузка всех свойств обектов окончена, время выполнения {0}, загружено свойств {1}", stopwatch.ElapsedMilliseconds / 1000, _props.Count()));
        }
        #endregion

        #region Работа с репозиторием

        /// <summary>
        /// Returns the cached repository, or disposes a closed one and asks the manager for a fresh
        /// one. Only `DoWork` calls it, so it runs on the task thread alone.
        /// </summary>
        private IEventLogRepository GetRepository()
        {
            if (_currentRepository == null || !_currentRepository.IsOpen())
            {
                if (_currentRepository != null) _currentRepository.Dispose();
                _currentRepository = _repositoryManager.GetRepository();

            }

            return _currentRepository;
        }

        #endregion

        #region Обработка событий от EventServer Event и Tree
        /// <summary>
        /// First keeps the property map in step with the tree, then, for changes made by a user,
        /// builds node events and queues and broadcasts them.
        /// </summary>
        private void OnNodesChanged(object sender, MinoVel.Core.Bus.Tree.NodesChangedArgs args)
        {

            lock (_propLocker)
            {
                foreach (var nodeChange in args.Data)
                {
                    if (nodeChange.NodeChangeType == EChangeType.Delete)
                    {
                        // `ToList` takes a copy first, because removing keys from a dictionary
                        // while enumerating it throws.
                        foreach (var p in _props.Where(p => p.Value == nodeChange.NodeId).ToList())
                        {
                            _props.Remove(p.Key);
                        }

                        continue;
                    }

                    // Add, edit and parent changes refresh the map unless the node is missing or
                    // tagged as a user session.
                    if ((nodeChange.Node != null) && (!nodeChange.Node.HasTag("$UserSession") && !nodeChange.Node.HasTag("UserSession")))
                    {
                        foreach (var property in nodeChange.Node.Properties)
                        {
                            _props.AddOrUpdate(property.Id, nodeChange.Node.Id);

                            // No `HasAttr` check here, unlike `InitPropDictionary`; a property
                            // without a link yields no entry, through the same null-or-empty test.
                            var link = property.GetAttrValue<Guid>("PropertyLink");
                            if (link != null && link != Guid.Empty)
                            {
                                _linkedProps.AddOrUpdate(property.Id, link.Value);
                            }
                        }
                    }
                }
            }

            //Пришло событие ,от минисерверов
            if (args.UserId != Guid.Empty && args.Data.Length != 0)
            {
                // Events are built only when the change carries a user id and at least one node
                // change, and every event in the batch shares one UTC timestamp.
                var events = new List<EventDesc>();
                var eventTime = DateTime.UtcNow;
 
                // Non-delete changes map one to one: `Add` becomes `NodeCreated`, `Edit` becomes
                // `NodeEdited`, `ChangeParent` becomes `NodeParentChanged`, and any other type
                // becomes `None`.
                foreach (var nodeChange in args.Data.Where(nc => nc.NodeChangeType != EChangeType.Delete).ToList())
                {
                    //from EChangeType to edb type
                    var eventType = nodeChange.NodeChangeType == EChangeType.Add ? EEventLogType.NodeCreated :
                                    nodeChange.NodeChangeType == EChangeType.Edit ? EEventLogType.NodeEdited :
                                    nodeChange.NodeChangeType == EChangeType.Delete ? EEventLogType.NodeDeleted :
                                    nodeChange.NodeChangeType == EChangeType.ChangeParent ? EEventLogType.NodeParentChanged :
                                    nodeChange.NodeChangeType == EChangeType.Edit ? EEventLogType.NodeEdited : EEventLogType.None;

                    events.Add(EventDesc.CreateNodeChangeEvent(nodeChange.NodeId, args.UserId, eventType, eventTime));
                }

                //Найдем тех у кого родитель удаленный.Для них нужно создать спец-лог о том,что они все были удалены из-за родителя
                var changes =
                    args.Data.Where(nc => nc.NodeChangeType == EChangeType.Delete).ToList();

                // Deletes are logged per surviving parent rather than one plain event per node.
                var commonParents = FindCommonParents(changes);

                commonParents.ForEach(tp =>
                    {
                        // Example: deleting A with children B and C, under a parent P that stays,
                        // yields one group (P, [A, B, C]) and three delete events that each name
                        // P.
                        events.AddRange(tp.Item2.Select(ch => EventDesc.CreateDelNodeChangeEvent(ch.NodeId, tp.Item1, args.UserId, eventTime)));
                    });

                 
                    //Тех кто без родителя записываем в обидую очередь для записи и отправки для Сигнал Р
                    lock (_eventsQueue)
                    {
                        // Queued for the next periodic save, and sent to event-server subscribers
                        // at once.
                        _eventsQueue.AddRange(events);
                    }

                    _eventServer.SendEvents(events);


            }
        }

        /// <summary>
        /// Находит всех родителей среди списка объектов , которым будет достаточно залогировать только удаление родителя
        /// </summary>
        private List<Tuple<Guid,List<NodeChange>>> FindCommonParents(List<NodeChange> changes)
        {
            var res = new List<Tuple<Guid, List<NodeChange>>>();

            foreach (var ch in changes)
            {
                // Each delete change is read through its `Node`, so grouping relies on delete
                // changes carrying the node and its parent id.
                var parentId = ch.Node.ParentId;

                // A parent with several removed children gets one entry, which lists them all.
                if (!changes.Any(c => c.NodeId == parentId) && !res.Any(r => r.Item1 == parentId.Value))
                {
                    // `FindAllChilds` collects the whole deleted subtree under this parent, not
                    // only direct children.
                    var allChilds = FindAllChilds(parentId.Value, changes);

                    res.Add(new Tuple<Guid, List<NodeChange>>(parentId.Value, allChilds));
                }
            }

            return res;
        }


        /// <summary>
        /// Рекурсивный метод получения всех дочерних событий
        /// </summary>
        private List<NodeChange> FindAllChilds(Guid parentId, List<NodeChange> changes)
        {

            // Depth first: each matching child is followed right away by its own descendants. The
            // scan is repeated over the full list at each level, and it ends as long as the parent
            // links in `changes` form no cycle.
            var res = new List<NodeChange>();

            foreach (var ch in changes)
            {
                if (ch.Node.ParentId == parentId)
                {
                    res.Add(ch);
                    res.AddRange(FindAllChilds(ch.NodeId, changes));
                }
            }

            return res;
        }


        private void PreferenceChanged(object sender, StorageValueChangedEventArgs e)
        {       
        }

        private void OnValuesChanged(object sender, ValuesChangedArgs args)
        {
            // Only values that carry a user id are logged; values written with no user id are
            // ignored entirely.
            var authPropertyValues = args.PropertyValues.Where(pv => pv.UserId.HasValue);

            if (!authPropertyValues.Any())
            {
                return;
            }

            var events = new List<EventDesc>();

            lock (_propLocker)
            {
                // Property-change events are built only when old values came with the
                // notification; alarm acknowledgements below are checked either way.
                if (args.OldPropertyValues != null && args.OldPropertyValues.Any())
                {
                    foreach (var propertyValue in authPropertyValues)
                    {
                        // The old value is matched by property id. When none is found, the log
                        // line shows "null" and a null old container goes into the event.
                        var oldPropertyValue = args.OldPropertyValues.FirstOrDefault(v => v != null && v.PropertyId == propertyValue.PropertyId);
                        var oldPropertyValueStr = oldPropertyValue != null ? oldPropertyValue.ValueContainer.GetString() : "null";

                            _logger.Debug(string.Format("Изменено свойство {0} пользователем {1} значение {2} старое значение {3}", propertyValue.PropertyId, propertyValue.UserId, propertyValue.ValueContainer.GetString(), oldPropertyValueStr));

                            //Логируем любое свойство,привязанное к объекту
                            Guid object_id;
                            // Only properties mapped to a node produce an event; ids unknown to
                            // the map are skipped.
                            if (_props.TryGetValue(propertyValue.PropertyId, out object_id))
                            {
                                events.Add(EventDesc.CreatePropertyValueChangedEvent(propertyValue.UserId.Value, object_id, propertyValue.PropertyId, propertyValue.ValueContainer, oldPropertyValue?.ValueContainer, propertyValue.CreationTime));
                            }
                    }
                }

                // An acknowledged alarm is logged only when its property is in both maps: the node
                // id comes from `_props` and the alarm id from `_linkedProps`.
                foreach (var alarmPropertyValue in authPropertyValues.Where(v => v.DataType == EDataType.Alarm))
                {
                    var alarm  = alarmPropertyValue.ValueContainer.GetAlarm();
                    if (alarm != null && alarm.IsAck)
                    {
                        _logger.Debug(string.Format("Ack Alarm {0}", alarmPropertyValue.PropertyId));
                        
                        Guid object_id;
                        Guid alarm_id;
                        if (_props.TryGetValue(alarmPropertyValue.PropertyId, out object_id) && _linkedProps.TryGetValue(alarmPropertyValue.PropertyId,out alarm_id))
                        {
                            // The event time is the alarm's `AckTime`, not the value's creation
                            // time.
                            events.Add(EventDesc.CreateAlarmAckEvent(alarmPropertyValue.UserId.Value, object_id, alarm_id,alarm.AckTime.Value, alarm.Message));
                        }
                    }
                }
            }

            // Nothing is queued or sent when no value matched.
            if (events.Count > 0)
            {
                lock (_eventsQueue)
                {
                    _eventsQueue.AddRange(events);
                }

                _eventServer.SendEvents(events);
            }
        }

           
        

        /// <summary>
        /// The switch only writes debug lines for login success, login failure and logout. Every
        /// event, of any type, is then queued and rebroadcast unchanged.
        /// </summary>
        void OnEventRegister(object sender, IEnumerable<EventDesc> events)
        {
            var preparedEvents = new List<EventDesc>();
            foreach (var e in events)
            {
                string eventType;
                switch (e.EventType)
                {
                    case EEventLogType.LoginSuccess:
                    case EEventLogType.LoginFailed:
                    case EEventLogType.Logout:
                        eventType = e.EventType == EEventLogType.LoginSuccess
                                        ? "success"
                                        : e.EventType == EEventLogType.LoginFailed
                                            ? "wrong"
                                            : e.EventType == EEventLogType.Logout
                                                ? "logout"
                                                : "";
                        _logger.Debug(string.Format("Event Auth, UserId {0}, NodeId {1}, AuthType {2}, Desc {3}", e.UserId, e.NodeId, eventType, e.Description));
                        break;
                }
            }
            
            // An empty batch is neither queued nor sent.
            if (events != null && events.Any())
            {
                lock (_eventsQueue)
                {
                    _eventsQueue.AddRange(events);
                }

                _eventServer.SendEvents(events);
            }
        }

        private void OnEventsRequested(object sender, EventsRequireArgs args)
        {
            // The request runs later on the task thread, after any tasks already queued, and
            // receives the live pending list rather than a copy.
            InsertTask(new EventsRequestTask(args, _eventsQueue));
        }

        #endregion
        
        /// <summary>
        /// Used as the connector name for every bus client this component creates.
        /// </summary>
        public string Name { get { return "EventLogger"; } }

        public int? InitializePriority { get { return null; } }

        #region Методы выполнения задачи сохранения

        /// <summary>
        /// Checks the queue once at start and then every `MIN_EVENT_SAVE` ms (60 s). After `_work`
        /// is cleared, the loop exits only when the current sleep ends.
        /// </summary>
        private void DoSaveEvents()
        {
            _logger.InfoFormat("Поток сохранения событий стартовал");

            while (_work)
            {
                CreateSaveEventsTask();

                Thread.Sleep(MIN_EVENT_SAVE);   
            }

            _logger.InfoFormat("Поток сохранения событий завершен");
        }

        /// <summary>
        /// Создает задачу для сохренения эвентов в главном потоке
        /// </summary>
        public void CreateSaveEventsTask()
        {
            IEnumerable<EventDesc> events = null;

            try
            {
                // Copying and clearing under one lock means an event added concurrently lands
                // either in this batch or in the next one, never in neither. An empty queue
                // returns without creating a task.
                lock (_eventsQueue)
                {
                    if (_eventsQueue.Count == 0)
                    {
                        return;
                    }

                    events = _eventsQueue.ToList();
                    _eventsQueue.Clear();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка в потоке сохранения событий", e);
            }

            InsertTask(new SaveEventsTask(events));
        }
        #endregion

        #region Методы выполнения задачи

        /// <summary>
        /// Enqueues under the lock first, then sets the signal, so a woken worker always finds the
        /// task.
        /// </summary>
        private void InsertTask(EventDataBaseTask task)
        {
            lock (_tasks)
            {
                _tasks.Enqueue(task);
            }

            _msgEvent.Set();
        }

        /// <summary>
        /// Keeps running while `_work` is set or tasks remain, so tasks queued before shutdown are
        /// still executed.
        /// </summary>
        private void DoWork()
        {
            _logger.Info("Поток выполнения задач стартовал");
            while (_work || _tasks.Count > 0)
            {
                _msgEvent.WaitOne();

                lock (_tasks)
                {
                    // The signal is reset only on an empty queue, so a burst of inserts is drained
                    // one task per loop without waiting again.
                    var task = _tasks.Count > 0 ? _tasks.Dequeue() : null;

                    if (task == null)
                    {
                        _msgEvent.Reset();
                        continue;
                    }
             
                    // The task runs while the `_tasks` lock is held, so any `InsertTask` caller,
                    // bus handlers included, waits until it finishes.
                    task.Execute(GetRepository(), _logger);

                    // A task that did not finish is only logged; it is not queued again.
                    if (!task.Finished)
                    {
                        _logger.Info(string.Format("Задача не выполнилась,тип задачи {0}", task.GetType()));
                    }

                }
            }
            _logger.Info("Поток выполнения задач завершен");
        }

        #endregion

        public void Dispose()
        {
            // Dereferences all four clients, so `Initialize` and `OnInitializeFinished` must both
            // have run; each handler is detached before its client is disposed.
            _commandClient.ValuesChanged -= OnValuesChanged;
            _commandClient.Dispose();

            _dataClient.ValuesChanged -= OnValuesChanged;
            _dataClient.Dispose();

            _treeClient.NodesChanged -= OnNodesChanged;
            _treeClient.Dispose();

            //EventClient
            _eventServer.EventsRegisterRequesting -= OnEventRegister;
            _eventServer.EventsRequested -= OnEventsRequested;
            _eventServer.Dispose();
            // Queues a final save of whatever is still pending. This happens after every bus
            // handler is detached, so nothing can be added behind it. _work is cleared before Set
            // wakes the worker, so a worker that found the queue empty cannot wait again.
            CreateSaveEventsTask();

            _work = false;

            _msgEvent.Set();
        }
    }
}
