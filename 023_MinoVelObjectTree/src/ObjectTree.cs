/*
 * Keeps the object tree in a repository and serves it over the bus. Value, state and command
 * updates coming in are merged per property into _dataQueue, and tree reads and change requests
 * become tasks in _tasks. Two threads drain this shared state: DoSaveData periodically turns the
 * queued values into one save task, and DoSaveTree, woken by _msgEvent, runs tasks one at a time,
 * each with its own repository. Initialize must keep its order: repository manager, database
 * check, threads, then the bus connectors whose handlers feed the queues. While _emptyBd is set,
 * only tasks allowed on an empty base run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Data;
using MinoVel.Core.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.ObjectTree.ManagerDataGenerator;
using MinoVel.ObjectTree.Tasks;
using Unity;

namespace MinoVel.ObjectTree
{
    public sealed class ObjectTree : ITreeSupplierComponent
    {
        // менеджер доступа к данным
        private IRepositoryManager<ITreeRepository> _repositoryManager;
        // компонент получения запросов от других компонентов
        private ITreeServer _treeServer;
        // получения данных событий
        private IDataClient _dataClient;
        // получения состояний событий
        private IDataClient _stateClient;
        // получения команд
        private IDataClient _commandClient;
        #region Поля компонента
        // интервал сохранения данных
        private int _dataSaveInterval;
        // минимальный интервал сохранения данных
        private const int MIN_DATA_SAVE = 5 * 60 * 1000;
        // Флаг работы потока сохранения данных
        private bool _saveWorking = true;
        // Список задач для выполнения, когда база свободна
        private readonly List<ObjectDataBaseTask> _tasks = new List<ObjectDataBaseTask>();
        // Очередь данных на сохранение
        private readonly Dictionary<Guid, PropertyValue> _dataQueue = new Dictionary<Guid, PropertyValue>();
        // событие сообщения для потока сохранения
        private readonly ManualResetEvent _msgEvent = new ManualResetEvent(false);
        // логгер
        private readonly ILog _logger = LogManager.GetLogger("ObjectTree");
        // признак генерации начальных данных
        private bool _canGenerateNodes;
        // признак пустой базы в файле
        private bool _emptyBd;
        private int _countEvent;
        #endregion
        
        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            _logger.Info("Инициализация начата");
            // Generation of starting nodes is switched off here, so with this flag false an empty
            // database makes InitializeDb throw instead of filling it.
            _canGenerateNodes = false;
            // создание потоков
            InitializeRepoManager(container);
            // InitializeDb uses _repositoryManager, so it must follow InitializeRepoManager, and
            // it sets _emptyBd before the tree thread starts reading it.
            InitializeDb(settings, container);
            InitializeThreads();
            // Bus handlers are attached last, once the worker threads exist to consume what the
            // handlers enqueue.
            InitializeBusConnectors(container);
            _logger.Info("Инициализация окончена");
        }

        private void InitializeRepoManager(IUnityContainer container)
        {
            _logger.InfoFormat("Создание менеджера подключений");
            try
            {
                _repositoryManager = container.Resolve<IRepositoryManager<ITreeRepository>>();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка при создании менеджера подключений", ex);
            }
            _logger.InfoFormat("Создание менеджера подключений успешно");
        }

        private void InitializeThreads()
        {
            _logger.InfoFormat("Создание и запуск потоков");
            // поток сохранения данных
            var dataSaveThread = new Thread(DoSaveData)
            {
                IsBackground = true,
                Name = "ObjectTreeDataSave"
            };
            // As a background thread it does not keep the process alive on exit.
            dataSaveThread.Start();
            // поток сохранения дерева
            var treeSaveThread = new Thread(DoSaveTree)
            {
                IsBackground = false,
                Name = "ObjectTreeTreeSave"
            };
            // The tree thread is a foreground thread, so the process waits for it until Dispose
            // clears _saveWorking and no runnable task is left.
            treeSaveThread.Start();
            _logger.InfoFormat("Создание и запуск потоков успешен");
        }

        private void InitializeDb(DynamicData settings, IUnityContainer container)
        {
            _logger.Info("Инициализация подключения к базе");
            // проверим, точно ли есть подключение к базе
            try
            {
                // Opening and disposing one repository checks both that the base is reachable and
                // whether it holds any entity.
                using (var repo = _repositoryManager.GetRepository())
                {
                    // смотрим, заполнена ли база
                    _emptyBd = !repo.HasEntity();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка при проверке базы", ex);
                // A failed check only logs and returns, leaving _emptyBd false, so every queued
                // task is allowed to run.
                return;
            }

            if (_emptyBd)
            {
                if (_canGenerateNodes)
                {
                    _logger.Info("Генерация данных");
                    // сформируем первоначальные данные
                    var data = ManagerDataGenerator.ManagerDataGenerator.GenerateNodes(settings, container.Resolve<INativeTemplateProvider>())
                        .Select(e => new NodeDomainOperation(DomainOperation.ParseAdd(e), e.Id)).ToArray();

                    lock (_tasks)
                    {
                        // The whole generated tree goes in as one SaveChangesTask; when it
                        // finishes, DoSaveTree clears _emptyBd.
                        _tasks.Add(SaveChangesTask.CreateForTree(data));
                    }
                    lock (_dataQueue)
                    {
                        // Starting property values from added or edited NodeProperty entities are
                        // merged into the queue with the same newest-wins rule as ValuesReceived.
                        foreach (var value in data.SelectMany(s => s.Operations).Where(s => s.OperationType == EChangeType.Add || s.OperationType == EChangeType.Edit).Select(s => s.DomainEntity).OfType<NodeProperty>().Select(s => s.Value).WhereNotNull())
                        {
                            PropertyValue oldValue;
                            if (_dataQueue.TryGetValue(value.PropertyId, out oldValue))
                            {
                                if (value.UpdateTime > oldValue.UpdateTime)
                                {
                                    _dataQueue.AddOrUpdate(value.PropertyId, value);
                                }
                            }
                            else
                            {
                                _dataQueue.Add(value.PropertyId, value);
                            }
                        }
                    }
                    // оповестим о новых задачах
                    _msgEvent.Set();
                    return;
                }
                // An empty database without generation is fatal for Initialize.
                throw new Exception("База данных не содержит элементов");
            }
        }

        private void InitializeBusConnectors(IUnityContainer container)
        {
            _logger.Info("Создание коннекторов к шине");
            var manager = container.Resolve<IBusManager>();
            _treeServer = manager.CreateTreeServer("ObjectTree");
            _treeServer.ChangeNodesRequested += TreeServerChangeNodesRequested;
            _treeServer.NodeRequested += OnNodeRequested;
            _treeServer.PublishAllNodes();
            _dataClient = manager.CreateDataClient("ObjectTree");
            // All three clients share ValuesReceived, so data, state and command values land in
            // one queue keyed by property.
            _dataClient.ValuesChanged += ValuesReceived;
            _dataClient.SubscribeAll();
            _stateClient = manager.CreateStateClient("ObjectTree");
            _stateClient.ValuesChanged += ValuesReceived;
            _stateClient.SubscribeAll();
            _commandClient = manager.CreateCommandClient("ObjectTree");
            _commandClient.ValuesChanged += ValuesReceived;
            _commandClient.SubscribeAll();
            _logger.Info("Создание коннекторов к шине завершено успешно");
        }

        private ITreeRepository GetRepository()
        {
            return _repositoryManager.GetRepository();
        }

        public void OnInitializeFinished(IUnityContainer container)
        {
            
        }

        public string Name { get { return "ObjectTree"; } }

        public int? InitializePriority => 0;

        /// <summary>
        /// Keeps one value per PropertyId, the one with the latest UpdateTime: a queued value with
        /// UpdateTime 5 is replaced by an incoming 7 but kept against an incoming 3 or an equal 5.
        /// </summary>
        private void ValuesReceived(object sender, ValuesChangedArgs e)
        {
            lock (_dataQueue)
            {
                foreach (var value in e.PropertyValues)
                {
                    PropertyValue oldValue;
                    if (_dataQueue.TryGetValue(value.PropertyId, out oldValue))
                    {
                        if (value.UpdateTime > oldValue.UpdateTime)
                        {
                            _dataQueue.AddOrUpdate(value.PropertyId, value);
                        }
                    }
                    else
                    {
                        _dataQueue.Add(value.PropertyId, value);
                    }
                }
            }
        }

        /// <summary>
        /// Each cycle hands the queue to the task list and then sleeps for the larger of
        /// MIN_DATA_SAVE (five minutes) and _dataSaveInterval, so clearing _saveWorking only ends
        /// the loop after the current sleep.
        /// </summary>
        private void DoSaveData()
        {
            _logger.Info("Поток сохранения данных стартовал");
            while (_saveWorking)
            {
                // будем всегда добавлять задачу сохранения данных
                _logger.Info("Добавление задачи сохранения значений");
                CreateSaveValueTask();
                Thread.Sleep(Math.Max(MIN_DATA_SAVE, _dataSaveInterval));
            }
            _logger.Info("Поток сохранения данных завершен");
        }

        /// <summary>
        /// The snapshot and the clear happen under one lock, so a value arriving in between goes
        /// into the next batch and is not lost; an empty queue returns early and adds no task.
        /// </summary>
        private void CreateSaveValueTask()
        {
            IEnumerable<PropertyValue> data = null;
            try
            {
                lock (_dataQueue)
                {
                    if (_dataQueue.Count == 0)
                    {
                        // нечего сохранять
                        return;
                    }
                    // в Ef6 нельзя передать Dictionary.Values напрямую, она должна быть ICollection
                    // формирование массива данных для сохранения
                    data = _dataQueue.Values.ToList();
                    // очищаем очередь
                    _dataQueue.Clear();
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Ошибка в потоке сохранения данных",ex);
            }
            // ставим задачу сохранения
            InsertTask(SaveValuesTask.Create(data));
        }

        /// <summary>
        /// Runs tasks in insertion order on this one thread, so repository writes never overlap; it
        /// blocks on _msgEvent while nothing runnable is queued.
        /// </summary>
        private void DoSaveTree()
        {
            // метод потока сохранения дерева
            _logger.Info("Поток сохранения дерева стартовал");
            while (true)
            {
                _msgEvent.WaitOne();
                ObjectDataBaseTask task;
                // The pick and the Reset happen under the _tasks lock, and InsertTask adds under
                // the same lock before setting the event, so a task added after an empty check
                // still wakes this thread.
                lock (_tasks)
                {
                    // While the base is empty, tasks that cannot run on it stay in the list and
                    // are picked up once _emptyBd is cleared.
                    task = _emptyBd ? _tasks.FirstOrDefault(t => t.CanExecuteOnEmptyBase) : _tasks.FirstOrDefault();
                    if (task != null)
                    {
                        _tasks.Remove(task);
                    }
                    else
                    {
                        // The thread exits only when stopping was requested and no runnable task
                        // remains, so tasks queued before Dispose still run.
                        if (!_saveWorking)
                        {
                            // был установлен флаг завершения работы потока
                            break;
                        }
                        // нет задач, ждем сообщений
                        _msgEvent.Reset();
                        continue;
                    }
                }
                // A canceled task is dropped without opening a repository.
                if (task.Canceled)
                {
                    continue;
                }
                // Each task gets its own repository; if the task throws, the error is logged, the
                // task is dropped, the loop goes on and the repository is still disposed.
                var repo = GetRepository();
                try
                {
                    task.Execute(repo, _logger);
                    // Когда компонент выполнит все операции записи, флаг будет сброшен и можно будет отдавать данные снова
                    if (task.Finished && task is SaveChangesTask)
                    {
                        _emptyBd = false;
                    }
                }
                catch (Exception ex)
                {
                    // что-то пошло не так
                    _logger.Error("Ошибка при выполнении операции над деревом.", ex);
                }
                finally
                {
                    repo.Dispose();
                }
            }
            _logger.Info("Поток сохранения дерева завершен");
        }

        /// <summary>
        /// Null entries are skipped, but the event is set on every call, even when all entries were
        /// null.
        /// </summary>
        private void InsertTask(params ObjectDataBaseTask[] tasks)
        {
            lock (_tasks)
            {
                foreach (var task in tasks)
                {
                    if (task != null)
                    {
                        _tasks.Add(task);
                    }
                }
            }
            _msgEvent.Set();
        }

        private void OnNodeRequested(object sender, TreeRequestArgs e)
        {
            _logger.DebugFormat("Пришел запрос на загрузку элементов от подключения {0}", sender);
            InsertTask(NodeRequestTask.Create(e, sender));
        }

        /// <summary>
        /// Requests over 100 entries are split into ordered tasks of at most 100: 250 entries give
        /// two full tasks (0–99, 100–199) and a remainder task of 50 (200–249); exactly 200 gives
        /// two tasks and no remainder.
        /// </summary>
        private void TreeServerChangeNodesRequested(object sender, ChangeNodesRequestArgs e)
        {
            _logger.InfoFormat("Пришел запрос на изменение дерева от компонента {1}, количество {0}", e.Data.Length, sender);
            var tasks = new List<SaveChangesTask>();
            const int groupSize = 100;
            if (e.Data.Length > groupSize)
            {
                int quotient = e.Data.Length / groupSize;
                int remainder = e.Data.Length % groupSize;
                for (int i = 0; i < quotient; i++)
                {
                    tasks.Add(SaveChangesTask.CreateForTree(_treeServer, _dataClient, e.Data.Skip(groupSize * i).Take(groupSize).ToArray(), e.UserId));
                }
                if (remainder > 0)
                {
                    tasks.Add(SaveChangesTask.CreateForTree(_treeServer, _dataClient, e.Data.Skip(groupSize * quotient).Take(remainder).ToArray(), e.UserId));
                }
            }
            else
            {
                // Only this single-task path passes the whole args; split tasks receive just their
                // data slice and UserId.
                tasks.Add(SaveChangesTask.CreateForTree(_treeServer, _dataClient, e));
            }

            var desTasks = tasks.ToArray();

            InsertTask(desTasks);
        }

        #region IDisposable

        /// <summary>
        /// The repository manager and tree server are released first; the remaining queued values
        /// then become a final save task before _saveWorking is cleared, and the last Set wakes the
        /// tree thread so it can run what is left and exit.
        /// </summary>
        public void Dispose()
        {
            _repositoryManager.Dispose();
            _treeServer.ChangeNodesRequested -= TreeServerChangeNodesRequested;
            _treeServer.NodeRequested -= OnNodeRequested;
            _treeServer.Dispose();
            CreateSaveValueTask();
            _saveWorking = false;
            _dataClient.ValuesChanged -= ValuesReceived;
            _dataClient.Dispose();
            _stateClient.ValuesChanged -= ValuesReceived;
            _stateClient.Dispose();
            _commandClient.ValuesChanged -= ValuesReceived;
            _commandClient.Dispose();
            _msgEvent.Set();
        }
        #endregion
    }
}
