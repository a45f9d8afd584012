/*
 * Routes messages between registered connections. A connection's SendMessage event enqueues a
 * MessageContext and signals _messageEvent. A background thread started by the constructor
 * dequeues one message per wake, asks the IMessageManager for delivery rules against a snapshot of
 * the connections, and passes each rule's message to the handler in the receiver's
 * ConnectionContext. Contexts live in _contexts, guarded by _contextLocker. Dispose clears _work,
 * closes every connection and signals the event so the thread can exit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using MinoVel.Core.Bus.Common;
using log4net;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Шина данных. Обеспечивает доставку сообщений одному подключению от другого по заранее установленным правилам. Клиент
	///     не подозревает о существовании других клиентов.
	/// </summary>
	public sealed class Bus
	{
		private readonly ILog _logger;
		private readonly string _name;
        /// <summary>
        /// Filled by OnSendMessage from whatever thread raises SendMessage and drained only by the
        /// loop thread; each access locks this queue object.
        /// </summary>
        private readonly Queue<MessageContext> _messageQueue = new Queue<MessageContext>();

        /// <summary>
        /// Manual-reset, so it stays signalled while messages remain; only the loop thread resets
        /// it, after finding the queue empty.
        /// </summary>
        private readonly ManualResetEvent _messageEvent = new ManualResetEvent(false);

		private readonly Dictionary<IBusConnection, ConnectionContext> _contexts = new Dictionary<IBusConnection, ConnectionContext>();
		private readonly object _contextLocker = new object();
		private bool _work;
		private readonly IMessageManager _messageManager;

		public Bus(string name, IMessageManager messageManager)
		{
			_logger = LogManager.GetLogger(name);
			_name = name;
			if (messageManager == null) throw new ArgumentNullException("messageManager");
			_messageManager = messageManager;
			_work = true;
			_logger.InfoFormat("Шина {0} стратовала", name);
			// Started last, after every field is assigned.
			new Thread(HandleMessageQueue) { IsBackground = true, Name = name}.Start();
		}

		private int _handleCounter;

		public string Name { get { return _name; } }
		private void HandleMessage(MessageContext mc)
		{
			IBusConnection[] conns;
			lock (_contextLocker)
			{
				// The snapshot is taken under the lock so that rule building and delivery run
				// without holding it.
				conns = _contexts.Keys.ToArray();
			}
			IEnumerable<DeliveryRule> rule;
			try
			{
				rule = _messageManager.Rule(mc.Message, conns, mc.Sender);
			}
			catch (Exception ex)
			{
				_logger.Error(string.Format("Ошибка при построении правил доставки для сообщения {0} от {1}", mc.Message.Type, mc.Sender), ex);
				// A failing rule builder drops only this message, and the loop goes on.
				return;
			}
			//нет правил доставки
			if (rule == null) return;
			foreach (var deliveryRule in rule)
			{
				// Incomplete rules are skipped, and so is a receiver closed after the snapshot,
				// because it no longer has a context.
				if (deliveryRule.Sender == null || deliveryRule.Receiver == null || deliveryRule.Message == null) continue;
				try
				{
					var cnt = GetContext(deliveryRule.Receiver);
					if (cnt == null) continue;
					cnt.MessageHandler.DeliverMessage(deliveryRule.Message, deliveryRule.Sender);
				}
				catch (Exception ex)
				{
					// A failure for one receiver is logged and does not stop delivery to the rest.
					_logger.Error(string.Format("Ошибка при попытке доставить сообщение {0} клиенту {1}", mc.Message.Type, deliveryRule.Receiver.DisplayName), ex);
				}
			}
		}

		private void HandleMessageQueue()
		{
			_logger.Info("Поток обработки сообщений стартовал");
			while (_work)
			{
				_messageEvent.WaitOne();
				MessageContext mc = null;
				try
				{
					lock (_messageQueue)
					{
						if (_messageQueue.Count == 0)
						{
							// The reset happens under the queue lock. OnSendMessage enqueues under
							// the same lock and only then sets the event, so a message added after
							// this check signals again and is not missed.
							_messageEvent.Reset();
							continue;
						}
						mc = _messageQueue.Dequeue();
					}
					if (mc == null) continue;
					HandleMessage(mc);
				}
				catch (Exception e)
				{
					if (mc != null && mc.Message != null)
						_logger.Error(string.Format("Ошибка при обработке сообщения {0} от подключения {1}", mc.Message.Type, mc.Sender == null ? "Unknown" : mc.Sender.DisplayName), e);
					else
						_logger.Error("Ошибка при обработке сообщения", e);
				}
			}
			_logger.Info("Поток обработки сообщений завершен");
		}

		private void Log()
		{
			if (++_handleCounter == 10000)
			{
				_handleCounter = 0;
				var sb = string.Format("Длина очереди {0}", _messageQueue.Count);
				lock (_contextLocker)
				{
					foreach (var context in _contexts)
					{
						if (context.Value.MessageHandler == null) continue;
						var q = context.Value.MessageHandler.Length;
						if (q > 0) sb += Environment.NewLine + string.Format("Соединение {0}, длина очереди {1}", context.Key.DisplayName, q);
					}
				}
				_logger.DebugFormat(sb);
			}
		}

		public void AddConnection(IBusConnection connection, IPostman postman)
		{
			if (connection == null)
			{
				_logger.Error("Попытка добавить пустой подключение");
				throw new ArgumentNullException("connection");
			}
			if (string.IsNullOrEmpty(connection.Id))
			{
				_logger.Error("Попытка добавить подключение с пустым Id");
				throw new ArgumentException("Попытка добавить подключение с пустым Id");
			}

			if (postman == null)
			{
				_logger.Error("Попытка добавить подключение без траспорта");
				throw new ArgumentNullException("postman");
			}

			_logger.DebugFormat("Добавляется подключение {0}", connection.DisplayName);

			lock (_contextLocker)
			{
				// Ids compare case-insensitively: with "Abc" registered, adding "abc" throws
				// DuplicateNameException.
				if (_contexts.Keys.All(c => c.Id.ToLower() != connection.Id.ToLower()))
				{
					try
					{
						connection.Register(postman);
					}
					catch (Exception ex)
					{
						_logger.Error(string.Format("Не удалось зарегестрировать транспорт {0} для подключения {1}", postman, connection.DisplayName), ex);
						// A connection that rejects the postman is logged and not added, and the
						// caller gets no exception.
						return;
					}
					_contexts.Add(connection, new ConnectionContext(postman));
					connection.SendMessage += OnSendMessage;
				}
				else
				{
					_logger.Error("Подключение уже добавлено");
					throw new DuplicateNameException(string.Format("Подключение с именем {0} уже добавлено", connection));
				}
			}
		}

		private void OnSendMessage(object sender, SendMessageEventrArgs e)
		{
			var conn = sender as IBusConnection;
			if (conn == null) return;
			// A "KillMe" message closes the sender at once on the raising thread instead of being
			// queued.
			if (e.Message.Type == "KillMe")
			{
				CloseConnection(conn);
			}
			else
			{
				lock (_messageQueue)
				{
					_messageQueue.Enqueue(new MessageContext(e.Message, conn));
				}
				_messageEvent.Set();
			}
		}

		public IBusConnection GetConnection(string connectionId)
		{
			if (string.IsNullOrEmpty(connectionId)) return null;
			var lcid = connectionId.ToLower();
			lock (_contextLocker)
			{
				return _contexts.Keys.FirstOrDefault(c => c.Id.ToLower() == lcid);
			}
		}

		private ConnectionContext GetContext(IBusConnection connection)
		{
			if (connection == null) return null;
			ConnectionContext ret;
			lock (_contextLocker)
			{
				_contexts.TryGetValue(connection, out ret);
			}
			return ret;
		}

		public bool CloseConnection(string connectionId)
		{
			return CloseConnection(GetConnection(connectionId));
		}

		public bool CloseConnection(IBusConnection connection)
		{
			if (connection == null) return false;
			_logger.InfoFormat("Закрываем соеднение {0}", connection.DisplayName);
			lock (_contextLocker)
			{
				ConnectionContext context;
				if (_contexts.TryGetValue(connection, out context))
				{
					// The handler is removed before disposal, so the "KillMe" that
					// BusConnectionBase.Dispose raises does not re-enter OnSendMessage. When a
					// connection disposes itself instead, its KillMe reaches this method, and the
					// second Dispose call returns early on _disposed.
					connection.SendMessage -= OnSendMessage;

					if (context.MessageHandler != null) context.MessageHandler.Dispose();

					if (connection is IDisposable) (connection as IDisposable).Dispose();

					_contexts.Remove(connection);
					return true;
				}
			}
			return false;
		}
		public void Dispose()
		{
			_work = false;
			IEnumerable<IBusConnection> lbconns;
			lock (_contextLocker)
			{
				// The keys are copied because CloseConnection removes entries while the loop below
				// runs.
				lbconns = _contexts.Keys.ToList();
			}
			foreach (var connection in lbconns)
			{
				CloseConnection(connection);
			}
			// Wakes the loop so that it reads _work as false and exits even when nothing is
			// queued.
			_messageEvent.Set();
		}
	}
}
