using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	/// <summary>
	/// Queues messages and raises MessageDelivered on its own background thread, one message at a
	/// time and in arrival order.
	/// </summary>
	public sealed class ThreadPostman : IPostman
	{
		private readonly Queue<MessageDeliveredEventArgs> _messages = new Queue<MessageDeliveredEventArgs>();

		//Чтобы не было нала
		public event EventHandler<MessageDeliveredEventArgs> MessageDelivered = (param1, param2) => { };
		private readonly ILog _logger;
		private readonly string _name;
		private bool _work;
		/// <summary>
		/// Отображаемое имя (для мониторинга)
		/// </summary>
		public string DisaplyName
		{
			get { return _name; }
		}
		/// <summary>
		/// Обработчик сообщений запускает свой поток для обработки через который проходят сообщения.
		/// </summary>
		public ThreadPostman(string name)
		{
			_name = name;
			_work = true;
			// As a background thread, it does not keep the process alive on shutdown.
			var thread = new Thread(HandleMessageQueue)
			             	{
			             		IsBackground = true,
			             		Name = name
			             	};
			thread.Start();
			_logger = LogManager.GetLogger(name);
		}

		/// <summary>
		/// Обработка очереди сообщений
		/// </summary>
		private void HandleMessageQueue()
		{
			MessageDeliveredEventArgs message;

			try
			{
				//На уволнение
				while (_work)
				{
					//Пока не обработали все сообщения
					while (true)
					{
						// Cleared on every pass so the catch block never logs the previous
						// message.
						message = null;

						try
						{
							//Блокируются на очереди для изменения и чтения
							lock (_messages)
							{
								//Если сообщений нет - то хорош, иначе - достаем сообщение
								if (!_messages.Any())
									break;

								message = _messages.Dequeue();
							}

							if (message == null)
								//Не нашли сообщения - значит оно удалилось
								break;

							//Теперь отправка сообщения уже набором сообщений
							MessageDelivered(this, message);
						}
						catch (Exception e)
						{
							if (message != null && message.Message != null)
								_logger.Error(
									string.Format("Ошибка при обработке сообщения {0} от подключения {1}",
									              message.Message.Type,
									              message.Sender == null ? "Unknown" : message.Sender.DisplayName), e);
							else
							{
								_logger.Error("Ошибка при обработке сообщения", e);
							}
						}
					}

					//Ждем 100 мс
					Thread.Sleep(100);
				}
			}
			catch (Exception e)
			{
				_logger.Error("Ошибка в потоке обработки сообщений", e);
			}
		}

		/// <summary>
		/// Доставить сообщение
		/// </summary>
		/// <param name="message"> Сообщение </param>
		/// <param name="sender"> Отправитель </param>
		public void DeliverMessage(Message message, IBusConnection sender)
		{
			//Поскольку потоки конкурируют - то все оие обращения из разных потоков надо поставить на синхронизацию
			lock (_messages)
				_messages.Enqueue(new MessageDeliveredEventArgs(message, sender));
		}

		public void Dispose()
		{
			// Only stops the loop after the current drain and sleep. Messages still queued after
			// that are never delivered, and the thread is not joined.
			_work = false;
		}
	}
}
