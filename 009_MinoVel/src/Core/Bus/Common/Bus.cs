/*
 * Routes messages between registered connections. Each connection is added together with a
 * postman, and the bus subscribes to the connection's SendMessage event. Each raised message is
 * put on a queue along with its sender. A background thread started in the constructor drains that
 * queue and asks the message manager for delivery rules. It then hands each rule's message to the
 * MessageHandler of the receiver's ConnectionContext. The queue and the connection dictionary are
 * each guarded by locking on the collection itself. Dispose stops the worker loop and closes every
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using log4net;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Core.Bus.Common
{
    /// <summary>
    /// Реализация шины сообщений
    /// </summary>
    public sealed class Bus
    {
        private readonly ILog _logger;
        private readonly string _name;
        /// <summary>
        /// Filled by OnSendMessage on whatever thread raises the event, and emptied by the worker
        /// thread.
        /// </summary>
        private readonly Queue<MessageContext> _messageQueue = new Queue<MessageContext>();
        /// <summary>
        /// The duplicate check in AddConnection keeps Ids unique. Lookups by instance use the
        /// connection's own equality, not its Id.
        /// </summary>
        private readonly Dictionary<IBusConnection, ConnectionContext> _contexts = new Dictionary<IBusConnection, ConnectionContext>();
        /// <summary>
        /// The worker checks this only between drains, so a drain that has already started empties
        /// the queue before the loop stops.
        /// </summary>
        private bool _work;
        private readonly IMessageManager _messageManager;

        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <exception cref="ArgumentNullException"></exception>
        public Bus(string name, IMessageManager messageManager)
        {
            _logger = LogManager.GetLogger(name);
            _name = name;
            if (messageManager == null) throw new ArgumentNullException("messageManager");
            _messageManager = messageManager;
            _work = true;
            _logger.InfoFormat("Шина {0} стратовала", name);
            // As a background thread it does not keep the process alive. Because it starts here,
            // messages are handled as soon as any connection raises one.
            var handleThread = new Thread(HandleMessageQueue) { IsBackground = true, Name = name };
            handleThread.Start();
        }

        /// <summary>
        /// The connection list is copied under the lock so the manager's Rule call runs without
        /// holding _contexts. If building the rules throws, the whole message is dropped. If one
        /// delivery throws, it is logged and the remaining rules still run.
        /// </summary>
        private void HandleMessage(MessageContext mc)
        {
            IBusConnection[] connects;
            lock (_contexts)
                connects = _contexts.Keys.ToArray();
            IEnumerable<DeliveryRule> rules;
            try
            {
                rules = _messageManager.Rule(mc.Message, connects, mc.Sender);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Ошибка при построении правил доставки для сообщения {0} от {1}", mc.Message.Type, mc.Sender), ex);
                return;
            }

            // A null rule set means the message goes nowhere, and nothing is logged.
            if (rules == null) return;

            foreach (var rule in rules)
            {
                // Rules with any missing part are skipped one by one, not treated as an error.
                if (rule.Sender == null || rule.Receiver == null || rule.Message == null) continue;

                try
                {
                    var context = GetContext(rule.Receiver);
                    // This is null when the receiver was never added or was closed after the
                    // snapshot was taken.
                    if (context == null) continue;
                    context.MessageHandler.DeliverMessage(rule.Message, rule.Sender);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Ошибка при попытке доставить сообщение {0} клиенту {1}", mc.Message.Type, rule.Receiver.DisplayName), ex);
                }
            }
        }

        /// <summary>
        /// Each message is dequeued under the lock but handled outside it, so senders can keep
        /// enqueuing during delivery. When the queue is empty, the thread sleeps 100 ms before
        /// checking _work again, so a new message can wait up to about that long.
        /// </summary>
        private void HandleMessageQueue()
        {
            try
            {
                while (_work)
                {
                    while (true)
                    {
                        MessageContext mc = null;
                        try
                        {
                            lock (_messageQueue)
                            {
                                if (_messageQueue.Any())
                                    mc = _messageQueue.Dequeue();
                                else
                                    break;
                            }
                            if (mc == null)
                                continue;

                            HandleMessage(mc);
                        }
                        catch (Exception ex)
                        {
                            if (mc != null && mc.Message != null)
                                _logger.Error(string.Format("Ошибка при обработке сообщения {0} от подключения {1}", mc.Message.Type, mc.Sender == null ? "Unknown" : mc.Sender.DisplayName), ex);
                            else
                            {
                                _logger.Error("Ошибка при обработке сообщения", ex);
                            }
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка в потоке обработки сообщений", ex);
            }
        }


        /// <exception cref="DuplicateNameException"></exception>
        public void AddConnection(IBusConnection connection, IPostman postman)
        {
            if (connection == null)
            {
                _logger.Error("Попытка добавить пустой подключение");
                return;
            }
            if (postman == null)
            {
                _logger.Error("Попытка добавить подключение без траспорта");
                return;
            }
            _logger.DebugFormat("Добавляется подключение {0}", connection.DisplayName);
            lock (_contexts)
                if (_contexts.Keys.All(c => c.Id != connection.Id))
                {
                    try
                    {
                        connection.Register(postman);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(string.Format("Не удалось зарегестрировать транспорт {0} для подключения {1}", postman, connection.DisplayName), ex);
                        return;
                    }
                    _contexts.Add(connection, new ConnectionContext(postman));
                    // The handler is attached only after the context exists, so a message raised
                    // immediately finds its sender registered.
                    connection.SendMessage += OnSendMessage;
                }
                else
                {
                    _logger.Error("Подключение уже добавлено");
                    throw new DuplicateNameException(string.Format("Подключение с именем {0} уже добавлено", connection));
                }
        }

        /// <summary>
        /// Events whose sender is not an IBusConnection are dropped.
        /// </summary>
        private void OnSendMessage(object sender, SendMessageEventrArgs e)
        {
            var connection = sender as IBusConnection;
            if (connection == null) return;
            lock (_messageQueue)
                _messageQueue.Enqueue(new MessageContext(e.Message, connection));
        }

        /// <summary>
        /// Returns null for an unknown Id. CloseConnection(string) then returns false.
        /// </summary>
        public IBusConnection GetConnection(string connectionId)
        {
            lock (_contexts)
                return _contexts.Keys.FirstOrDefault(c => c.Id == connectionId);
        }

        private ConnectionContext GetContext(IBusConnection connection)
        {
            if (connection == null) return null;
            ConnectionContext context;
            lock (_contexts)
                _contexts.TryGetValue(connection, out context);
            return context;
        }

        public bool CloseConnection(string connectionId)
        {
            return CloseConnection(GetConnection(connectionId));
        }

        /// <summary>
        /// Returns true only for a registered connection. A second close of the same connection
        /// returns false and disposes nothing.
        /// </summary>
        public bool CloseConnection(IBusConnection connection)
        {
            if (connection == null) return false;
            lock (_contexts)
            {
                ConnectionContext context;
                if (_contexts.TryGetValue(connection, out context))
                {
                    _contexts.Remove(connection);
                    connection.SendMessage -= OnSendMessage;

                    if (context.MessageHandler != null)
                        context.MessageHandler.Dispose();

                    if (connection is IDisposable)
                        (connection as IDisposable).Dispose();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The keys are copied first because CloseConnection takes the same lock and removes
        /// entries. Messages still queued find no context afterwards and are skipped.
        /// </summary>
        public void Dispose()
        {
            _work = false;
            List<IBusConnection> list;
            lock (_contexts)
            {
                list = _contexts.Keys.ToList();
            }
            foreach (var connection in list)
            {
                CloseConnection(connection);
            }
        }
    }
}
