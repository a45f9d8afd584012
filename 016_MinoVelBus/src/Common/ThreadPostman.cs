/*
 * Delivers asynchronously. DeliverMessage enqueues event arguments and signals _msgevent. A
 * dedicated background thread takes one item per wake and raises MessageDelivered on that thread,
 * in arrival order. Dispose stops the loop by clearing _work and waking the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Многопоточный доставщик
	/// </summary>
	public sealed class ThreadPostman : IPostman, IDisposable
	{
		private readonly string _name;
		private readonly ManualResetEvent _msgevent = new ManualResetEvent(false);
		private readonly Queue<MessageDeliveredEventArgs> _messages = new Queue<MessageDeliveredEventArgs>();
		private bool _work;
		private bool _disposed;

        public event EventHandler<MessageDeliveredEventArgs> MessageDelivered = delegate { };

        public string DisaplyName { get { return _name; } }

		public ThreadPostman(string name)
		{
			_name = name;
			_work = true;
			new Thread(HandleMessageQueue)
			{
				IsBackground = true,
				Name = name
			}.Start();
		}

		private void HandleMessageQueue()
		{
			while (_work)
			{
				// Any exception, including one from a subscriber, is swallowed, and the loop keeps
				// running.
				try
				{
					_msgevent.WaitOne();
					MessageDeliveredEventArgs args;
					lock (_messages)
					{
						args = _messages.Count != 0 ? _messages.Dequeue() : null;
						// Resetting only under the lock, when the queue is empty, means a
						// concurrent DeliverMessage sets the event again after its enqueue.
						if (args == null) _msgevent.Reset();
					}
					if (args == null)
					{
						continue;
					}
					MessageDelivered.Invoke(this, args);
				}
				catch (Exception) {}
			}
		}

		public void DeliverMessage(Message message, IBusConnection sender)
		{
			// Null messages are dropped without queueing.
			if (message == null) return;
			lock (_messages)
			{
				_messages.Enqueue(new MessageDeliveredEventArgs(message,sender));
			}
			_msgevent.Set();
		}

		public void Dispose()
		{
			if (_disposed) return;
			_work = false;
			_msgevent.Set();
			_msgevent.Dispose();
			_disposed = true;
		}

		public int Length { get { return _messages.Count; } }
	}
}
