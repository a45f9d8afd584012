/*
 * Forwards diagnostic text messages to every registered debugger object by sending property-change
 * requests over the data bus. Producers call AddMessage, which enqueues under a lock and signals
 * an event, and a background thread started by the constructor drains the queue one message at a
 * time. The debugger map is kept by AddDebugger, EditDebugger and RemoveDebugger under its own
 * lock. Each message becomes one PropertyValue per registered debugger, and all of them go out in
 * a single request.
 */
namespace MinoVel.Service.Tools
{
    using MinoVel.Core.Cache;
    using MinoVel.Core.Bus.Data;
    using Entities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using log4net;
    using log4net.Util;
    using MinoVel.Infrastructure.Common;
    using MinoVel.Infrastructure.Value;

    /// <summary>
    /// Отправка диагностических сообщений
    /// </summary>
    public sealed class DebugPusher
    {
        public const string DEBUGGER_OBJECT = "debugger";
        public const string DEBUG_MESSAGE = "debugMessage";
        
        
        private readonly object _debuggersLocker = new object();
        /// <summary>
        /// Maps a debugger node id to the id of its DEBUG_MESSAGE-tagged property, which receives
        /// the message text.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _debuggers = new Dictionary<Guid, Guid>();

        private readonly object _queueLocker = new object();
        private readonly Queue<string> _messageQueue = new Queue<string>();


        private IDataClient _bus;
        
        /// <summary>
        /// Manual-reset event that stays signalled while the queue may hold messages, so the worker
        /// keeps looping without blocking until it finds the queue empty and resets it.
        /// </summary>
        private readonly ManualResetEvent _msgEvent = new ManualResetEvent(false);

        private Thread _workTread;
        private bool _work;

        
        
        public DebugPusher(IDataClient dataClient)
        {
            _bus = dataClient;
            Start();
        }


        private void Start()
        {
            _work = true;
            _workTread = new Thread(DoCalc)
            {
                IsBackground = true,
                Name = "DebugPusher"
            };
            _workTread.Start();
        }


        private void DoCalc()
        {
            while (_work)
            {
                _msgEvent.WaitOne();

                string message;
                lock (_queueLocker)
                {
                    message = _messageQueue.Count > 0 ? _messageQueue.Dequeue() : null;

                    // Resetting inside the queue lock keeps messages from being stranded: an
                    // AddMessage that enqueues after this check calls Set after the reset.
                    if (message == null)
                    {
                        _msgEvent.Reset();
                        continue;
                    }
                }

                lock (_debuggersLocker)
                {
                    // With no debuggers, the dequeued message is discarded, not requeued.
                    if (_debuggers.Count == 0)
                        continue;

                    var values = _debuggers
                        .Select(kv => PropertyValue.Create(kv.Value,
                            ValueContainer.Create(message, false),
                            null,
                            Quality.GOOD))
                        .ToList();

                    _bus.SendPropertyChangedRequest (values);
                }
            }
        }

        
        /// <summary>
        /// Пытается добавить объект, который может являться отладчиков
        /// </summary>
        public void AddDebugger(INodeCache debugger)
        {
            // Объект должен быть помечен признаком отладчика
            if (!debugger.HasTag(DEBUGGER_OBJECT))
                return;

            // И в нем должно быть свойство с признаком выпуска сообщений
            var message = debugger.Properties.FirstOrDefault(p => p.HasTag(DEBUG_MESSAGE));
            
            if (message == null)
                return;

            lock (_debuggersLocker)
            {
                // Dictionary.Add throws ArgumentException if this node id is already registered.
                _debuggers.Add(debugger.Id, message.Id);
            }
        }


        public void RemoveDebugger(Guid debuggerId)
        {
            lock (_debuggersLocker)
            {
                _debuggers.Remove(debuggerId);
            }
        }


        public void EditDebugger(INodeCache debugger)
        {
            // Cвойство с признаком выпуска сообщений
            var message = debugger.Properties.FirstOrDefault(p => p.HasTag(DEBUG_MESSAGE));

            var isDebugger = debugger.HasTag(DEBUGGER_OBJECT) && message != null;

            lock (_debuggersLocker)
            {
                // An existing entry is dropped if the node no longer qualifies, or repointed when
                // its message property changed; a node not yet registered is added only if it
                // qualifies.
                if (_debuggers.TryGetValue(debugger.Id, out var messageId))
                {
                    if (!isDebugger)
                    {
                        _debuggers.Remove(debugger.Id);
                        return;
                    }

                    if (messageId != message.Id)
                    {
                        _debuggers[debugger.Id] = message.Id;
                    }

                    return;
                }

                if (isDebugger)
                {
                    _debuggers.Add(debugger.Id, message.Id);
                }
            }
        }


        public void AddMessage(string message)
        {
            lock(_queueLocker)
            {
                _messageQueue.Enqueue(message);
            }
            
            _msgEvent.Set();
        }
    }
}
