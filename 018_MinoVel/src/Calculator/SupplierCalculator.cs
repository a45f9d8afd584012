/*
 * Runs a calculation engine that holds function-block tasks built from tree nodes, feeds them
 * changed channel values and publishes their outputs back to the channel bus. Initialize creates
 * the bus clients and the statistics timer, and OnInitializeFinished then loads every task from
 * the tree, fills in their inputs, subscribes to tree changes and starts the worker thread.
 * Channel value events are queued per property under _eventQueueLocker. Each cycle the worker
 * swaps that queue out, runs every task against it and re-queues the outputs so dependent tasks
 * see them on the next cycle. Tree changes that touch tasks or aliases pause the worker, rebuild
 * tasks and subscriptions, then resume it.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using Unity;
using Timer = System.Timers.Timer;
using Beldeno.Tools;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Calculator
{
    /// <summary>
    /// OnInitializeFinished uses the tree and channel clients created in Initialize, so the host
    /// must call Initialize first; Dispose detaches every handler that Initialize attached.
    /// </summary>
    public sealed class SupplierCalculator : ISupplierComponent
    {
        readonly ILog _logger = LogManager.GetLogger("SupplierCalculator");

        private IDataClient _channelBusClient;
        private IDataClient _commandClient;
        private ITreeClient _treeClient;

        /// <summary>
        /// When set, AddTask creates no tasks, so the worker runs cycles over an empty task set.
        /// </summary>
        bool _safeMode;

        /// <summary>
        /// Keyed by NodeTask Id. Changed only while the worker is not running or is paused, because
        /// CalcTasks enumerates it on the worker thread and a change during enumeration would
        /// throw.
        /// </summary>
        readonly Dictionary<Guid, ObjectTask> _tasks = new Dictionary<Guid, ObjectTask>();           // все созданные задачи

        private readonly AppDomain _functionDomain = AppDomain.CurrentDomain;   // Домен с проинициализированными ФБ

        readonly object _eventQueueLocker = new object();
        /// <summary>
        /// Holds the pending values per property id. The worker replaces the whole dictionary each
        /// cycle, so every read or write must hold _eventQueueLocker.
        /// </summary>
        private Dictionary<Guid, List<PropertyValue>> _eventQueue = new Dictionary<Guid, List<PropertyValue>>();

        /// <summary>
        /// Starts signalled. PauseCalc resets it and waits; the worker sets it once it has left its
        /// inner cycle loop.
        /// </summary>
        readonly ManualResetEvent _stopEvent = new ManualResetEvent(true);
        /// <summary>
        /// Outer loop condition of DoCalc; Dispose clears it.
        /// </summary>
        bool _work;
        /// <summary>
        /// Inner loop condition of DoCalc; while it is true the worker runs no cycles.
        /// </summary>
        bool _pause;
        Thread _workThread;

        IDataClient _dataClient;                 // объект слушания изменений от DAL  значений групп

        /// <summary>
        /// Interval of _stateTimer in milliseconds, so CreateStatistic runs once per interval.
        /// </summary>
        const int Timeout = 60000;       // минута
        PropertyStorage _propertyStorage;    // подписки на состояния 
        Timer _stateTimer;
        private readonly object _statisticCollectionLocker = new object();
        readonly object _modelLocker = new object();
        /// <summary>
        /// Rolling window of the most recent cycle durations in milliseconds, capped at 50 by
        /// CollectStatistic.
        /// </summary>
        readonly List<long> _calcTimes = new List<long>();
        /// <summary>
        /// Rolling window of how many tasks produced results in each recent cycle, capped like
        /// _calcTimes.
        /// </summary>
        readonly List<int> _taskCount = new List<int>();
        /// <summary>
        /// Running total of output values produced across all cycles.
        /// </summary>
        int _computedVal;
        int _cycleCount;
        readonly Stopwatch _calcStopwatch = new Stopwatch();
        private LoadManager _loadManager;
        /// <summary>
        /// False until the first cycle completes; CalcTasks copies its negation into each task's
        /// FirstLap.
        /// </summary>
        bool _executed;

        /// <summary>
        /// Изменения значений каналов
        /// </summary>
        private void ChannelBusInternal_ValuesReceived(object sender, ValuesChangedArgs e)
        {
            // Runs on the bus thread while the worker may be swapping the queue, hence the lock.
            lock (_eventQueueLocker)
            {
                foreach (PropertyValue value in e.PropertyValues)
                {
                    // Keeps every value received since the last swap, in arrival order, rather
                    // than only the latest one per property.
                    List<PropertyValue> values;
                    if (!_eventQueue.TryGetValue(value.PropertyId, out values))
                    {
                        values = new List<PropertyValue>();
                        _eventQueue[value.PropertyId] = values;
                    }

                    values.Add(value);
                }
            }
        }

        /// <summary>
        /// Пришли изменения деревьев
        /// </summary>
        private void TreeClientOnNodesChanged(object sender, NodesChangedArgs e)
        {
            // A change batch without data is ignored, including the final log line.
            if (e.Data == null)
            {
                return;
            }

            _logger.DebugFormat("Пришли изменения дерева, количество {0}", e.Data.Length);
            var sw = new Stopwatch();
            sw.Start();

            // Only the first node tagged $SettingCalc in the batch is passed on to the settings
            // storage.
            var settingsChanged = e.Data.FirstOrDefault(change => change.Node != null && change.Node.HasTag("$SettingCalc"));

            if (settingsChanged != null)
            {
                OnSettingsChanged(settingsChanged.Node);
            }


            try
            {
                // Batches without NodeTask or TaskAlias operations skip the pause, so ordinary
                // node edits do not stop calculation.
                if (e.Data.Any(d => d.Operations.Any(o => o.DomainEntity is NodeTask || o.DomainEntity is TaskAlias )))
                {
                    // Blocks until the worker finishes its current cycle, so _tasks is not changed
                    // while CalcTasks enumerates it.
                    PauseCalc();
                    try
                    {
                        OnModelsChanged(e.Data);
                    }
                    finally
                    {
                        // Runs even when OnModelsChanged throws, so the worker resumes; the
                        // exception then reaches the catch below and is logged.
                        ResumeCalc();
                    }
                }

                sw.Stop();
                _logger.DebugFormat("Изменения дерева успешно применены, затраченное время: {0:0.0} с", sw.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка при применении изменений дерева", ex);
            }

            // Logged whether or not applying the changes failed.
            _logger.DebugFormat("Изменения дерева применены, количество задач: {0}", _tasks.Count);
        }

        /// <summary>
        /// загрузка моделей
        /// </summary>
        async Task InitModels()
        {
            // Requests every node that carries function blocks, maps or block libraries, the same
            // content set later passed to SubscribeAll.
            var req = await _treeClient.RequestEntities(
                new AllNode(ENodeContent.FunctionalBlock | ENodeContent.Map | ENodeContent.FunctionalBlockLibrary));

            var allNodes = req.GetNodes();

            // список для загрузки значений
            var newProps = new Dictionary<Guid, List<ObjectTask>>();

            var sw = new Stopwatch();
            sw.Start();

            foreach (Node node in allNodes)
            {
                // Nodes without tasks contribute no tasks, but their properties are still scanned
                // below.
                if (node.Tasks == null)
                {
                    continue;
                }

                // обработка задач
                foreach (NodeTask task in node.Tasks)
                {
                    IEnumerable<Guid> toSubscribe;
                    // Returns null in safe mode, in which case nothing is queued for subscription.
                    var newTask = AddTask(task, node, out toSubscribe);

                    if (newTask != null && toSubscribe != null)
                    {
                        // подписка на входы и выходы задачи, для загрузки значений
                        foreach (Guid propId in toSubscribe)
                        {
                            // Maps each input property to every task that reads it, so one archive
                            // value can be dispatched to several tasks.
                            newProps.AddOrUpdateCollection(propId, newTask);
                        }
                    }
                }

            }

            sw.Stop();
            _logger.InfoFormat("Загрузка всех задач окончена, время выполнения: {0:0.00} с, задач добавлено {1}", sw.ElapsedMilliseconds / 1000.0, _tasks.Count);

            // Seeds tasks with the values stored on the tree nodes themselves; LoadValues applies
            // the channel bus values afterwards for the same properties.
            var allProps = allNodes.SelectMany(n => n.Properties).ToList();

            foreach (NodeProperty prop in allProps)
            {
                List<ObjectTask> propTasks;
                if (newProps.TryGetValue(prop.Id, out propTasks))
                {
                    foreach (var newTask in propTasks)
                    {
                        newTask.SetValue(prop.Value);
                    }
                }
            }

            // подписка на свойства
            await LoadValues(newProps);


            // в завершение перезагружаем все линии
            ResetAllLegs(_tasks.Values);
        }

        /// <summary>
        /// Меняются цепочки, изменения дерева
        /// </summary>
        private void OnModelsChanged(IEnumerable<NodeChange> changes)
        {
            // значения переменных для подгрузки
            var newProps = new Dictionary<Guid, List<ObjectTask>>();

            // отписки
            var oldProps = new List<Guid>();

            foreach (NodeChange change in changes)
            {
                foreach (DomainOperation operation in change.Operations)
                {
                    if (operation.DomainEntity is NodeTask)
                    {
                        var nodeTask = operation.DomainEntity as NodeTask;

                        // Null when the task is not loaded yet; this decides between add, delete
                        // and edit handling.
                        var existing = _tasks.GetValueOrDefault(nodeTask.Id);

                        // добавление
                        if (operation.OperationType == EChangeType.Add || (operation.OperationType == EChangeType.Edit && existing == null))
                        {
                            // загрузка
                            IEnumerable<Guid> toSubscribe;
                            var newTask = AddTask(nodeTask, change.Node, out toSubscribe);

                            // подписка на новые свойства
                            if (newTask != null && toSubscribe != null)
                            {
                                foreach (Guid propId in toSubscribe)
                                {
                                    newProps.AddOrUpdateCollection(propId, newTask);
                                }
                            }
                        }
                        else if (operation.OperationType == EChangeType.Delete)
                        {
                            // удалить задачу
                            if (existing != null)
                            {
                                // Its subscriptions go to oldProps; Unsubscribe later drops only
                                // those that no remaining task still uses.
                                _tasks.Remove(nodeTask.Id);
                                oldProps.AddRange(existing.Subscribes);
                                existing.Dispose();
                            }
                        }

                        else if (operation.OperationType == EChangeType.Edit)
                        {

                            // обновить свойства задачи на объекте
                            if (existing != null)
                            {
                                // Snapshot taken before Initialize so the two lists can be
                                // compared. Example: old {A, B}, new {B, C} gives A to release and
                                // C to load for this task.
                                var oldSubscribes = existing.Subscribes.ToList();

                                existing.Initialize(nodeTask);

                                var newSubscribes = existing.Subscribes.ToList();

                                oldProps.AddRange(oldSubscribes.Except(newSubscribes));

                                foreach (Guid newProp in newSubscribes.Except(oldSubscribes))
                                {
                                    newProps.AddOrUpdateCollection(newProp, existing);
                                }

                                // обновить функциональный блок, скорее всего нужно переинити алгоритм задачи после загрузки
                                Type type;
                                string message;
                                // Reloads the function block type from the edited task; on failure
                                // only an error is logged and InitializeFunction is not called.
                                if (_loadManager.UpdateType(nodeTask.OriginalTemplateId, nodeTask.DllContent, out type, out message))
                                {
                                    existing.InitializeFunction(type);
                                }
                                else
                                {
                                    _logger.ErrorFormat("Не удалось загрузить фб {0} в объекте {1}, причина: {2}", nodeTask.DisplayName, change.Node.DisplayName, message);
                                }
                            }
                        }
                    }
                    else if (operation.DomainEntity is TaskAlias)
                    {
                        // изменения алиасов
                        var alias = operation.DomainEntity as TaskAlias;

                        ObjectTask task;

                        // Alias changes for tasks that are not loaded are ignored.
                        if (_tasks.TryGetValue(alias.NodeTaskId, out task))
                        {
                            // обновление входов и выходов
                            Guid? toSubscribe;

                            // Because of short-circuit evaluation, UpdateOutput runs only when
                            // UpdateInput returns false. The out value is then the previously
                            // bound property, which is released below.
                            if (task.UpdateInput(alias, out toSubscribe) || task.UpdateOutput(alias, out toSubscribe))
                            {
                                // новая подпись
                                if (alias.PropertyId.HasValue)
                                {
                                    // The newly bound property is queued so the task receives its
                                    // current value and future changes.
                                    newProps.AddOrUpdateCollection(alias.PropertyId.Value, task);
                                }

                                // отписка от прежнего свойства
                                if (toSubscribe != null)
                                {
                                    oldProps.Add(toSubscribe.Value);
                                }
                            }
                        }

                    }
                }
            }

            // применяем цепочки которые уже подписаны на неподгружанные значения
            foreach (var newProp in newProps)
            {
                // Copies a value that an already loaded task holds for the same property, so new
                // tasks start with it; the first task with a non-null value wins.
                foreach (ObjectTask task in _tasks.Values)
                {
                    if (task.PropSubscribed(newProp.Key))
                    {
                        var value = task.GetValue(newProp.Key);
                        if (value != null)
                        {
                            newProp.Value.ForEach(nt => nt.SetValue(value));
                            break;
                        }
                    }
                }
            }

            // проверка - есть ли еще не примененные свойства
            if (newProps.Any())
            {
                // применяем цепочки, которые подписаны на неподгружанные переменные
                foreach (NodeProperty prop in changes.SelectMany(ch => ch.Node.Properties))
                {
                    List<ObjectTask> tasks;
                    if (newProps.TryGetValue(prop.Id, out tasks))
                    {
                        tasks.ForEach(ot => ot.SetValue(prop.Value));
                    }
                }
            }

            // отписка от значений 
            Unsubscribe(oldProps);

            // подписка на значения
            LoadValues(newProps).Wait();
        }

        /// <summary>
        /// Отписка от неиспользуемых свойств
        /// </summary>
        private void Unsubscribe(IEnumerable<Guid> oldprops)
        {
            // выбираем только те которые не используется задачами
            var unsubscribes = oldprops.Where(o => !IsPropUsed(o)).ToList();

            // Receives only properties that no task in the updated _tasks still subscribes to.
            _channelBusClient.UnsubscribeProperties(unsubscribes);
        }

        /// <summary>
        /// Проверка исущесвует-ли задача которая использует данное свойство
        /// </summary>
        private bool IsPropUsed(Guid propId)
        {
            // Scans every task for every property it is given, so the cost grows with tasks
            // multiplied by released properties.
            return _tasks.Any(t => t.Value.PropSubscribed(propId));
        }

        /// <summary>
        /// Подгрузка значений по цепочкам и подписка на них
        /// </summary>
        private async Task LoadValues(Dictionary<Guid, List<ObjectTask>> newProps)
        {
            // загружаем значения и подписываем
            var actualValues = await _channelBusClient.RequestArchive(newProps.Keys
                .Select(g => new RequestArchiveItem(g, EPropArchType.Current, EDiscreteType.None, 0)).ToList(), DateTime.MinValue, DateTime.MaxValue, CancellationToken.None) ;

            // здесь могут быть стартовые значения
            foreach (PropertyValue value in actualValues.ToList())
            {
                List<ObjectTask> updateTasks;
                if (newProps.TryGetValue(value.PropertyId, out updateTasks))
                {
                    foreach (var updateTask in updateTasks)
                    {
                        updateTask.SetValue(value);
                    }
                }
            }

            // Subscribes only after the current values are applied, so later changes arrive
            // through ChannelBusInternal_ValuesReceived.
            _channelBusClient.SubscribeProperties(newProps.Keys.ToArray());
        }

        private static void ResetAllLegs(IEnumerable<ObjectTask> tasks)
        {
            foreach (ObjectTask t in tasks)
            {
                // Tasks without a Task instance are skipped.
                if (t.Task != null)
                {
                    t.Task.ResetValues();
                }
            }
        }

        /// <summary>
        /// Добавление задачи
        /// </summary>
        private ObjectTask AddTask(NodeTask task, Node node, out IEnumerable<Guid> toSubscribe)
        {
            // Nothing is registered in safe mode, so later change handling finds no existing
            // tasks.
            if (_safeMode)
            {
                // в безопасном режиме не создаем задачи
                toSubscribe = null;
                return null;
            }
            // The task is registered even if its function block type fails to load, so it still
            // holds its subscriptions.
            var newTask = new ObjectTask(task, node.DisplayName, _logger);

            Type type;
            string message;
            if (_loadManager.UpdateType(task.OriginalTemplateId, task.DllContent, out type, out message))
            {
                newTask.InitializeFunction(type);
            }
            else
            {
                _logger.ErrorFormat("Не удалось загрузить фб {0} в объекте {1}, причина: {2}", task.DisplayName, node.DisplayName, message);
            }

            // Ids must be unique: Dictionary.Add throws ArgumentException on a duplicate, which
            // aborts the rest of the current batch.
            _tasks.Add(newTask.Id, newTask);

            // Only input aliases bound to a property are subscribed; output aliases are not.
            toSubscribe = task.Aliases.Where(a => a.IsInput && a.PropertyId.HasValue).Select(a=> a.PropertyId.Value).ToList();

            return newTask;
        }

        public int GetTaskCount()
        {
            return _tasks.Count;
        }

        private void OnSettingsChanged(Node node)
        {
            // Registers the settings node, then re-subscribes the data client to every property
            // the storage now tracks.
            _propertyStorage.RegisterObject(node);
            _dataClient.SubscribeProperties(_propertyStorage.GetProps().ToArray());
        }

        private void DataClientOnValuesChanged(object sender, ValuesChangedArgs e)
        {
            // Handles both data client and command client events; the storage checks the values
            // against the properties it has registered.
            _propertyStorage.CheckFor(e.PropertyValues);
        }

        private void CollectStatistic(long cycleTime, int taskCnt)
        {
            lock (_statisticCollectionLocker)
            {
                _calcTimes.Add(cycleTime);
                // Keeps the last 50 entries: adding the 51st drops the oldest.
                if (_calcTimes.Count > 50)
                {
                    _calcTimes.RemoveAt(0);
                }

                _taskCount.Add(taskCnt);
                if (_taskCount.Count > 50)
                {
                    _taskCount.RemoveAt(0);
                }
            }
        }

        private void CreateStatistic()
        {
            long averageTaskCount = 0;
            long averageCalcTime = 0;
            lock (_statisticCollectionLocker)
            {
                if (_taskCount.Any())
                {
                    // Integer division truncates. Example: task counts 3 and 4 give 7 / 2 = 3.
                    averageTaskCount = _taskCount.Sum() / _taskCount.Count;
                }

                if (_calcTimes.Any())
                {
                    averageCalcTime = _calcTimes.Sum() / _calcTimes.Count;
                }
            }

            // Runs on the timer thread every Timeout milliseconds and only logs; the totals below
            // are never reset.
            _logger.DebugFormat("Среднее время одного круга {0:0} мс", averageCalcTime);
            _logger.DebugFormat("Среднее количество задач в круге {0:0}", averageTaskCount);

            _logger.DebugFormat("Всего значений посчитано {0}", _computedVal);
            _logger.DebugFormat("Всего кругов сделано {0}", _cycleCount);
        }

        private void Start()
        {
            _work = true;
            // A background thread, so it does not keep the process alive on shutdown.
            _workThread = new Thread(DoCalc)
            {
                IsBackground = true,
                Name = "SupplierCalcThread",
            };

            _workThread.Start();
        }

        private void DoCalc()
        {
            _logger.InfoFormat("Поток вычислителя стартовал");

            while (_work)
            {
                // Each pass is one cycle; the loop ends once PauseCalc sets _pause.
                while (!_pause)
                {
                    try
                    {
                        // пошел новый цикл
                        _calcStopwatch.Restart();

                        Dictionary<Guid, List<PropertyValue>> allInputs;
                        int taskCnt;
                        lock (_eventQueueLocker)
                        {
                            // Takes the whole batch and installs an empty queue, so values
                            // arriving during the calculation go to the next cycle.
                            allInputs = _eventQueue;
                            _eventQueue = new Dictionary<Guid, List<PropertyValue>>();
                        }

                        // по этим входам пересчитываем на этом такте
                        var allOutputs = CalcTasks(allInputs, out taskCnt);

                        _calcStopwatch.Stop();

                        var calcTime = _calcStopwatch.ElapsedMilliseconds;

                        _computedVal += allOutputs.Count;

                        CollectStatistic(calcTime, taskCnt);

                        // Outputs are queued as inputs for the next cycle, so tasks that read
                        // other tasks' outputs recompute then; a chain of three tasks settles over
                        // three cycles.
                        if (allOutputs.Any() )
                        {
                            lock (_eventQueueLocker)
                            {
                                foreach (PropertyValue value in allOutputs)
                                {
                                    List<PropertyValue> values;
                                    if (!_eventQueue.TryGetValue(value.PropertyId, out values))
                                    {
                                        values = new List<PropertyValue>();
                                        _eventQueue[value.PropertyId] = values;
                                    }

                                    values.Add(value);
                                }
                            }
                            // Outputs are also published to the bus for other consumers.
                            _channelBusClient.SendPropertyChangedRequest(allOutputs);
                        }

                        _cycleCount ++;
                        _executed = true;
                    }
                    catch (Exception ex)
                    {
                        // The cycle is logged as failed and the loop continues with the next
                        // cycle.
                        _logger.Error("Ошибка в вычислении", ex);
                    }

                    // ждем
                    Thread.Sleep(10);
                }

                // Signals a waiting PauseCalc; while paused, the outer loop keeps polling every 10
                // ms and setting the event.
                _stopEvent.Set();
                Thread.Sleep(10);
            }

            _logger.InfoFormat("Поток вычислителя завершен");
        }

        private List<PropertyValue> CalcTasks(Dictionary<Guid, List<PropertyValue>> allInputs, out int taskCnt)
        {
            var resultVal = new List<PropertyValue>();
            taskCnt = 0;

            foreach (KeyValuePair<Guid, ObjectTask> pair in _tasks)
            {
                var task = pair.Value;
                try
                {
                    // Every task sees FirstLap true until a whole cycle has completed.
                    task.FirstLap = !_executed;
                    // посчитать выходы задачи, и свойства для которых пришли входа 
                    IEnumerable<PropertyValue> allOutputs;
                    // Only tasks whose Equate returns true are counted and contribute outputs.
                    if (task.Equate(allInputs, out allOutputs))
                    {
                        taskCnt++;
                        resultVal.AddRange(allOutputs);
                    }
                }
                catch (Exception ex)
                {
                    // A failing task is logged and the remaining tasks still run in this cycle.
                    _logger.Error(string.Format("Ошибка при вычислении в задаче {0}", task.Id), ex);
                }
            }

            return resultVal;
        }

        /// <summary>
        /// ждем конца одного такта, чтобы дождаться полного пересчета всех зависимостей
        /// </summary>
        private void PauseCalc()
        {
            // An existing pause returns at once without waiting.
            if (_pause)
            {
                return;
            }

            // Reset happens before _pause is set, so the wait is not satisfied by a Set left over
            // from an earlier pause.
            _stopEvent.Reset();
            _pause = true;
            _stopEvent.WaitOne();

        }

        private void ResumeCalc()
        {
            _pause = false;
            // создание первичного потока
            if (_workThread == null)
            {
                Start();
            }
        }

        private AppDomain DoCreateDomain()
        {
            return AppDomain.CreateDomain("functionDomain");
        }

        private void ReloadDomain()
        {

        }

        #region ISupplierComponent

        public void Dispose()
        {

            // Ends the worker's outer loop once its inner loop has exited.
            _work = false;
            // отписки
            _channelBusClient.ValuesChanged -= ChannelBusInternal_ValuesReceived;
            _channelBusClient.Dispose();

            _treeClient.NodesChanged -= TreeClientOnNodesChanged;
            _treeClient.Dispose();

            _dataClient.ValuesChanged -= DataClientOnValuesChanged;
            _dataClient.Dispose();

            _commandClient.ValuesChanged -= DataClientOnValuesChanged;
            _commandClient.Dispose();
            // Releases any thread still blocked in PauseCalc.
            _stopEvent.Set();
        }

        public void Initialize(DynamicData settings, IUnityContainer container)
        {
            // A missing setting means normal mode.
            _safeMode = settings.GetBoolOrFalse("safemode");

            var bm = container.Resolve<IBusManager>();
            // The channel and command clients call back on the bus thread, and the tree and data
            // clients on separate threads, which is why the queue and statistics use locks.
            _channelBusClient = bm.CreateChannelClient("SupplierCalculator", ConnectorHandleMessageStrategy.BusThread);
            _channelBusClient.ValuesChanged +=ChannelBusInternal_ValuesReceived;

            _treeClient = bm.CreateTreeClient("SupplierCalculator", ConnectorHandleMessageStrategy.SeparateThread);
            _treeClient.NodesChanged += TreeClientOnNodesChanged;

            _dataClient = bm.CreateDataClient("SupplierCalculator", ConnectorHandleMessageStrategy.SeparateThread);
            _dataClient.ValuesChanged += DataClientOnValuesChanged;

            _commandClient = bm.CreateCommandClient("SupplierCalculator", ConnectorHandleMessageStrategy.BusThread);
            _commandClient.ValuesChanged += DataClientOnValuesChanged;
            _commandClient.SubscribeAll();


            // Registers the four statistic names the storage tracks.
            _propertyStorage = new PropertyStorage(_dataClient);
            _propertyStorage.RegisterProperty("CycleCount");
            _propertyStorage.RegisterProperty("AverageTime");
            _propertyStorage.RegisterProperty("AverageCount");
            _propertyStorage.RegisterProperty("ValueCount");

            // Starts collecting statistics before any task is loaded.
            _stateTimer = new Timer(Timeout);
            _stateTimer.Elapsed += (sender, args) =>
            {
                CreateStatistic();
            };
            _stateTimer.Start();
        }

        /// <summary>
        /// Declared async void, so the host regains control at the first await while loading
        /// continues.
        /// </summary>
        public async void OnInitializeFinished(IUnityContainer container)
        {
            // Must exist before InitModels, because AddTask uses it to load function block types.
            _loadManager = LoadManager.Create(container);
            await InitModels();

            // Subscribes to tree changes only after the initial load, so incremental changes apply
            // to a fully built task set.
            _treeClient.SubscribeAll(ENodeContent.FunctionalBlock | ENodeContent.Map | ENodeContent.FunctionalBlockLibrary);

            // Starts the worker thread once tasks and their input values are in place.
            ResumeCalc();
        }

        public string Name
        {
            get { return "SupplierCalculator"; }
        }

        public int? InitializePriority
        {
            get { return 3; }
        }

        #endregion
    }
}
