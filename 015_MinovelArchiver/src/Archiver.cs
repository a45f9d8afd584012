/*
 * Archives property values from the bus and serves archived data back on request. Property models
 * are built from the map node tree and kept up to date from tree changes. Incoming values are
 * converted by their model, and those that should be archived are queued in a shared Context. The
 * PeriodicManager and bus handlers add database tasks to a locked list, and a single worker thread
 * runs those tasks one at a time. Initialize must run before OnInitializeFinished, since the
 * second uses the periodic manager and repository manager created by the first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Beldeno.Tools;
using log4net;
using Minovel.Archiver.Components;
using Minovel.Archiver.Models;
using Minovel.Archiver.Tasks;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Data;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Unity;

namespace Minovel.Archiver
{
    /// <summary>
    /// Класс, который записывает показания в данные архива
    /// </summary>
    public class Archiver : ISupplierComponent, IDisposable
    {
        private IDataServer _dataServer;
        private ITreeClient _treeClient;
        private IDataClient _commanClient;
        private IArchiveRepository _currentRepository;
        private IRepositoryManager<IArchiveRepository> _repositoryManager;
        /// <summary>
        /// Shared by bus handlers, the periodic manager and the worker thread, so every access is
        /// done under a lock on the list itself. The worker always takes the head; data requests go
        /// to the front, other tasks to the back.
        /// </summary>
        private readonly List<ArchiveDataBaseTask> _tasks = new List<ArchiveDataBaseTask>();
        /// <summary>
        /// Shared with the PeriodicManager and with every DataRequestTask, which read property
        /// models and queued values from it.
        /// </summary>
        private readonly Context _context = new Context();
        private readonly ILog _logger = LogManager.GetLogger("Archiver");
        /// <summary>
        /// Set whenever a task is added; only the worker resets it, and only after finding the list
        /// empty.
        /// </summary>
        private readonly ManualResetEvent _messageEvent = new ManualResetEvent(false);
        /// <summary>
        /// Keeps the worker looping; once it is false the worker still drains the list before it
        /// exits.
        /// </summary>
        private bool _work;
        private Thread _mainThread;
        private PeriodicManager _periodicManager;

        #region ISupplierComponent

        /// <summary>
        /// Инициализация компонента
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="container"></param>
        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            var busManager = container.Resolve<IBusManager>();

            _dataServer = busManager.CreateDataServer("Archiver", ConnectorHandleMessageStrategy.SeparateThread);
            _dataServer.ChangeValuesRequesting += OnChangeValuesRequesting;
            _dataServer.DataRequested += OnDataRequested;
            _dataServer.PublishAllProperties();

            // сервер принимает свойства для архивирования
            _commanClient = busManager.CreateCommandClient("Archiver", ConnectorHandleMessageStrategy.SeparateThread);
            _commanClient.ValuesChanged += OnChangeCommandValues;
            _commanClient.SubscribeAll();

            // A resolution failure is wrapped and rethrown, so Initialize itself fails.
            InitializeRepoManager(container);

            // Created here rather than in OnInitializeFinished so InitializePref can write
            // settings into it before the node models are built.
            _periodicManager = new PeriodicManager(_context, _logger);
            _periodicManager.TaskCreated += OnTaskCreated;
        }

        /// <summary>
        /// Appended at the tail, so the task runs after everything already waiting; the event wakes
        /// the worker if it is idle.
        /// </summary>
        private void OnTaskCreated(object sender, ArchiveDataBaseTask e)
        {
            lock (_tasks)
            {
                _tasks.Add(e);
            }
            _messageEvent.Set();
        }


        /// <summary>
        /// Финиш инициализации компонента. На этом этапе можно использовать чужие компоненты
        /// </summary>
        /// <param name="container"></param>
        public async void OnInitializeFinished(IUnityContainer container)
        {
            var busManager = container.Resolve<IBusManager>();

            _treeClient = busManager.CreateTreeClient("Archiver", ConnectorHandleMessageStrategy.SeparateThread);
            _treeClient.NodesChanged += OnNodesChanged;

            // Takes one snapshot of all map nodes; subscription to live changes happens only at
            // the end of this method.
            var nodes = (await _treeClient
                .RequestEntities(new AllNode(ENodeContent.Map, null))
                .ConfigureAwait(false))
                .GetNodes();

            // Must come before InitializeNodes, because each new PropertyModel takes its default
            // jitter from the manager's JitterDuration.
            InitializePref(nodes);

            InitializeNodes(nodes);

            InitializeComponents();

            // The worker starts only after models exist and the periodic manager is running.
            InitializeThread();

            _treeClient.SubscribeAll(ENodeContent.Map);
        }

        /// <summary>
        /// Инициалицазия менеджера подключений к бд
        /// </summary>
        /// <param name="container"></param>
        private void InitializeRepoManager(IUnityContainer container)
        {
            _logger.InfoFormat("Создание менеджера подключений");

            try
            {
                _repositoryManager = container.Resolve<IRepositoryManager<IArchiveRepository>>();
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при создании менеджера подключений", e);
            }

            _logger.InfoFormat("Создание менеджера подключений успешно");
        }

        private void InitializeThread()
        {
            // Set before Start so the loop condition holds on the thread's first check.
            _work = true;
            _mainThread = new Thread(DoWork)
            {
                Name = "ArchiverThread",
                IsBackground = false
            };
            _mainThread.Start();
        }

        /// <summary>
        /// Инициализация настроек
        /// </summary>
        /// <param name="nodes"></param>
        private void InitializePref(IEnumerable<Node> nodes)
        {
            // Settings come from the first node tagged "$SettingArch"; without one, the manager
            // keeps whatever values it already had.
            var firstOrDefault = nodes.FirstOrDefault(n => n.HasTag("$SettingArch"));
            if (firstOrDefault == null)
                return;

            // ArchPeriod stays nullable, while the others fall back to 0 when missing; the int
            // casts truncate, so 2.7 for the interval becomes 2.
            _periodicManager.ArchPeriod = GetPrefValue(firstOrDefault, PropertyTypes.ArchPeriod);
            _periodicManager.ArchInterval = (int)(GetPrefValue(firstOrDefault, PropertyTypes.ArchInterval) ?? 0);
            _periodicManager.ArchMaxCount = GetPrefValue(firstOrDefault, PropertyTypes.ArchMaxCount) ?? 0;
            _periodicManager.ArchCleanPeriod = GetPrefValue(firstOrDefault, PropertyTypes.ArchCleanPeriod) ?? 0;
            _periodicManager.JitterDuration = (int)(GetPrefValue(firstOrDefault, "JitterDuration") ?? 0);
        }

        /// <summary>
        /// Yields null when the node has no properties, none matches the tag, or the match has no
        /// value.
        /// </summary>
        private static double? GetPrefValue(Node node, string tag)
        {
            var prop = node.Properties?.FirstOrDefault(p => p.MatchTag(tag));
            return prop != null && prop.HasValue() ? prop.Value.ValueContainer.GetDoubleSafe() : null;
        }

        /// <summary>
        /// Инициализация компонентов внутри архиватора
        /// </summary>
        private void InitializeComponents()
        {
            _periodicManager.Start();
        }

        /// <summary>
        /// Инициализация нод
        /// </summary>
        /// <param name="nodes"></param>
        private void InitializeNodes(IEnumerable<Node> nodes)
        {
            // Turns the snapshot into add operations so start-up and live updates share one path;
            // a node with null Properties yields null operations, which ApplyChanges skips.
            ApplyChanges(nodes.Select(n => NodeChange.CreateForAdd(n, n.Properties?.Select(DomainOperation.CreateForAdd))));
        }

        private void OnNodesChanged(object sender, NodesChangedArgs e)
        {
            ApplyChanges(e.Data);
        }

        /// <summary>
        /// Применение изменений
        /// </summary>
        /// <param name="changes"></param>
        private void ApplyChanges(IEnumerable<NodeChange> changes)
        {
            var addedProperties = new List<Guid>();
            var removedProperties = new List<Guid>();

            foreach (var nodeChange in changes)
            {
                if (nodeChange.Operations == null)
                    continue;

                foreach (var op in nodeChange.Operations)
                {
                    var prop = op.DomainEntity as NodeProperty;
                    var attr = op.DomainEntity as AttributeItem;

                    // Only properties and attribute items affect the models; other entity types
                    // are ignored.
                    if (prop == null && attr == null)
                        continue;

                    if (prop != null)
                    {
                        // A deleted property loses its model; its id is queued for removal only if
                        // the deleted entity was flagged for archiving.
                        if (op.OperationType == EChangeType.Delete)
                        {
                            _context.Properties.Remove(prop.Id);
                            if (prop.IsArchive)
                            {
                                removedProperties.Add(prop.Id);
                            }
                            continue;
                        }

                        // An existing model that was archiving but no longer is gets its id queued
                        // for removal; the model is then reinitialized from the new property.
                        var model = _context.Properties.GetValueOrDefault(prop.Id);
                        if (model != null)
                        {
                            if (model.IsArchive && !prop.IsArchive)
                            {
                                removedProperties.Add(model.Id);
                            }

                            model.Initialize(prop);
                        }
                        else
                        {
                            // A new model's jitter default comes from the manager, so
                            // JitterDuration must already be set.
                            model = new PropertyModel(prop);
                            model.SetDefaultJitterTime(_periodicManager.JitterDuration);
                            _context.Properties.Add(prop.Id, model);
                            if (prop.IsArchive)
                            {
                                addedProperties.Add(prop.Id);
                            }
                        }
                    }
                    else if (attr != null)
                    {
                        // Only the four accepted attribute names are applied, to the model of the
                        // property with the attribute's SourceId; attributes of unknown properties
                        // are dropped.
                        if (!CheckAttributeItem(attr))
                            continue;

                        var model = _context.Properties.GetValueOrDefault(attr.SourceId);
                        if (model != null)
                        {
                            model.UpdateOptionForAttribute(attr);
                        }
                    }
                }
            }

            // All removals collected in one batch go into a single RemovePropTask, appended
            // through OnTaskCreated.
            if (removedProperties.Any())
            {
                OnTaskCreated(this, new RemovePropTask(removedProperties));
            }
        }

        private bool CheckAttributeItem(AttributeItem ai)
        {
            return ai.Name == "ArchFilterType" ||
                   ai.Name == "TubeLimit" ||
                   ai.Name == "JitterDuration" ||
                   ai.Name == "ArchPeriod";
        }

        /// <summary>
        /// Inserted at index 0, so the request runs next, after any task already running, ahead of
        /// queued archive work.
        /// </summary>
        private void OnDataRequested(object sender, ArchiveRequestedArgs e)
        {
            lock (_tasks)
            {
                _tasks.Insert(0, DataRequestTask.Create(e, _context));
            }
            _messageEvent.Set();
        }

        /// <summary>
        /// The converted values are sent back to the requester, while those to be archived are also
        /// queued.
        /// </summary>
        private void OnChangeValuesRequesting(object sender, IEnumerable<PropertyValue> vals)
        {
            _dataServer.SendProperties(ProccessValues(vals), null);
        }

        private void OnChangeCommandValues(object sender, ValuesChangedArgs args)
        {
            // Command values are only converted and queued; the returned list is discarded.
            ProccessValues(args.PropertyValues);
        }

        /// <summary>
        /// Null entries and values of unknown properties are dropped. With three values, one
        /// unknown and one from a non-archive property, two converted values are returned and at
        /// most one is queued, depending on CanSaveToDb.
        /// </summary>
        private List<PropertyValue> ProccessValues(IEnumerable<PropertyValue> vals)
        {
            var propertyValues = new List<PropertyValue>();
            var aquiredValues = new List<PropertyValue>();

            foreach (var pv in vals.WhereNotNull())
            {
                if (_context.Properties.TryGetValue(pv.PropertyId, out var model))
                {
                    var value = model.Convert(pv);
                    propertyValues.Add(value);

                    if (model.IsArchive && model.CanSaveToDb(value))
                    {
                        aquiredValues.Add(value);
                    }
                }
            }

            if (aquiredValues.Any())
            {
                _context.EnqeueValues(aquiredValues);
            }

            return propertyValues;
        }

        private void DoWork()
        {
            _logger.Info("Поток выполнения задач стартовал");
            // Keeps running while work is allowed or tasks remain, so tasks left at Dispose are
            // still executed.
            while (_work || _tasks.Count > 0)
            {
                // Blocks until a task is added or Dispose signals.
                _messageEvent.WaitOne();

                ArchiveDataBaseTask archiveTask;
                lock (_tasks)
                {
                    archiveTask = _tasks.FirstOrDefault();
                    if (archiveTask != null)
                    {
                        _tasks.Remove(archiveTask);
                    }
                    else
                    {
                        // An empty list ends the loop only after _work is cleared; otherwise the
                        // event is reset and the worker waits again.
                        if (!_work)
                            break;
                        _messageEvent.Reset();
                        continue;
                    }
                }

                try
                {
                    // A repository is taken for each task and disposed after it, even when Execute
                    // throws; a failure to take it is logged as the task's failure.
                    using var currentRepo = GetRepository();

                    archiveTask.Execute(currentRepo, _logger);

                    // Execute returning without an exception but leaving Finished false is logged
                    // with the task type.
                    if (!archiveTask.Finished)
                    {
                        _logger.Error("Задача не выполнилась, тип задачи = " + archiveTask.GetType().Name);
                    }
                }
                catch (Exception e)
                {
                    // Catching here keeps one failing task from ending the worker thread.
                    _logger.Error("Ошибка выполнения задачи над архивными данными", e);
                }
            }
            _logger.Info("Поток выполнения задач завершен");
        }

        /// <summary>
        /// Метод для получения менеджера для создания подключения
        /// </summary>
        /// <returns></returns>
        private IArchiveRepository GetRepository()
        {
            // Called once per task; DoWork disposes the result after that task.
            return _repositoryManager.GetRepository();
        }

        public string Name => "Archiver";
        public int? InitializePriority => 2;

        #endregion

        #region IDisposable

        /// <summary>
        /// Returns without waiting for the worker; the remaining tasks run on that thread after
        /// this method exits.
        /// </summary>
        public void Dispose()
        {
            _dataServer.ChangeValuesRequesting -= OnChangeValuesRequesting;
            _dataServer.DataRequested -= OnDataRequested;
            // The connectors are unhooked and disposed first so the bus adds no new tasks while
            // the list is trimmed.
            _dataServer.Dispose();

            _treeClient.NodesChanged -= OnNodesChanged;
            _treeClient.Dispose();

            _commanClient.ValuesChanged -= OnChangeCommandValues;
            _commanClient.Dispose();

            _periodicManager.Stop();
            // Called after Stop, so the periodic manager no longer produces tasks of its own while
            // the value queue is saved.
            _periodicManager.SaveValueQueue();

            lock (_tasks)
            {
                // Only save tasks are kept, so pending values still reach the database while other
                // queued work, including data requests, is dropped.
                _tasks.RemoveAll(t => !(t is SaveArchiveTask));
            }


            _work = false;
            // Wakes the worker thread after the flag is cleared; it then drains the remaining tasks
            // and exits once the list is empty.
            _messageEvent.Set();
        }

        #endregion
    }

    /// <summary>
    /// Holds the property models by property id and the bag of converted values waiting to be
    /// written to the archive.
    /// </summary>
    internal class Context
    {
        private readonly ConcurrentDictionary<Guid, PropertyModel> _properties = new ConcurrentDictionary<Guid, PropertyModel>();
        /// <summary>
        /// ConcurrentBag keeps no order, so queued values are taken out in no particular order.
        /// </summary>
        private ConcurrentBag<PropertyValue> _propQueue = new ConcurrentBag<PropertyValue>();

        /// <summary>
        /// Enumerating the bag gives a moment-in-time snapshot without removing anything.
        /// </summary>
        public IEnumerable<PropertyValue> PropQueue => _propQueue;
        /// <summary>
        /// Exposed as IDictionary; Add through this interface throws on a duplicate id, which
        /// ApplyChanges avoids by checking for an existing model first.
        /// </summary>
        public IDictionary<Guid, PropertyModel> Properties => _properties;

        /// <summary>
        /// Takes the queued values out of the bag one by one; a value added meanwhile is either
        /// taken now or stays for the next call.
        /// </summary>
        public IEnumerable<PropertyValue> ClearAndGetQueue()
        {
            var array = new List<PropertyValue>();
            while (_propQueue.TryTake(out var value))
                array.Add(value);
            return array;
        }

        public void AddProp(PropertyModel model)
        {
            _properties.AddOrUpdate(model.Id, model);
        }

        public void EnqeueValues(List<PropertyValue> aProps)
        {
            // Values are added one by one, so a concurrent ClearAndGetQueue may take only part of
            // a batch.
            foreach (var aProp in aProps)
            {
                _propQueue.Add(aProp);
            }
        }
    }
}
