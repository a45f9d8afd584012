/*
 * Holds gates keyed by name and drives them with two background threads started in the
 * constructor. One thread keeps calling each gate's Work for network exchange and sending. The
 * other calls WorkEvents to deliver received messages. Servers announce new incoming channels, and
 * each one becomes a gate with a GUID name and no queue. When the handshake renames a gate, the
 * dictionary is rekeyed, and an existing gate of that name hands over its queue, handlers and
 * pending messages. All dictionary access goes through _dicLocker, and both loops work on a
 * snapshot copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Converters;
using Common.Decorators;
using Common.Interfaces;
using log4net;

namespace Messaging.Gates
{
    public class GateManager : IDisposable, IEnumerable
    {
        private readonly IDictionary<string,Gate> _dic = new Dictionary<string, Gate>();
        private readonly object _dicLocker = new object();

        /// <summary>
        /// Milliseconds each loop sleeps after a pass that found nothing to do.
        /// </summary>
        private const int EventsPeriodSleep = 100;
        private const int WorkPeriodSleep = 100;
        /// <summary>
        /// Отправка после коннекта и другие события шлюзов
        /// </summary>
        private volatile bool _working = true;

        private readonly ILog _log = LogManager.GetLogger("GateManager");

        private readonly Thread _worker;
        private readonly Thread _eventer;
        private readonly IEnumerable<IServer> _servs;
        private readonly string trName;

        public string ID { get; private set; }

        /// <summary>
        /// Only activated gates are listed, so gates still in their handshake are left out.
        /// </summary>
        public ICollection<string> GateNames
        {
            get
            {
                var ret = new List<string>();
                lock (_dicLocker)
                    foreach (var g in _dic)
                        if (g.Value.IsActivated)
                            ret.Add(g.Key);
                return ret;
            }
        }

        public IGate Add(IChannel ch, INativeMessageQueue q, bool disableOnStart)
        {
            // Unnamed gates get a GUID name until the handshake renames them.
            var name = Guid.NewGuid().ToString()??"";
            return Add(name, ch, q, disableOnStart);
        }

        public IGate Add(IChannel ch, INativeMessageQueue q)
        {
            return Add(ch, q, false);
        }

        public IGate Add(string name, IChannel ch, INativeMessageQueue q)
        {
            return Add(name, ch, q, false);
        }

        public IGate Add(string name, IChannel ch, INativeMessageQueue q, bool disableOnStart)
        {
            return Add(name, ch, q, disableOnStart, false);
        }

        public IGate Add(string name, IChannel ch, INativeMessageQueue q, bool disableOnStart, bool useStaticName)
        {
            // Every gate gets a local header with the manager ID and version 1.0, and shares the
            // manager's converter and decorator. Adding under an existing name replaces the entry
            // without disposing the old gate.
            var gate = new Gate(name, ch, q, _conv, _decorate, new Header(ID,"1.0"), useStaticName, _log, disableOnStart);
            gate.NameChanged += GNameChanged;
            gate.Activated += GActivated;
            lock (_dicLocker)
                _dic[name] = gate;
            _log.DebugFormat("добавлен гейт {0}", name);
            return gate;
        }

        public void Remove(string name)
        {
            lock (_dicLocker)
                if (_dic.ContainsKey(name))
                {
                    // Disables sending, disposes the gate along with its channel and queue, then
                    // removes the entry.
                    _dic[name].DisableSend = true;
                    _dic[name].Dispose();
                    _dic.Remove(name);
                }
        }

        private void GActivated(object sender, EventArgs e)
        {
            GateActivated(this, new GateArgs((Gate)sender));
        }

        /// <summary>
        /// Runs after the gate's name has changed. It finds the entry still stored under the old
        /// key and moves it to the new name. If another gate already holds that name, its channel
        /// is disposed, and the renamed gate takes its queue, handlers and buffered messages before
        /// replacing it.
        /// </summary>
        private void GNameChanged(object sender, EventArgs e)
        {
            lock (_dicLocker)
            {
                var g = (Gate) sender;
                foreach (var key in _dic)
                    if (key.Value == g)
                    {
                        _dic.Remove(key.Key);
                        if (_dic.ContainsKey(g.Name))
                        {
                            _dic[g.Name].Channel.Dispose();
                            g.Queue = _dic[g.Name].Queue;
                            g.CloneEvents(_dic[g.Name]);
                            _dic[g.Name] = g;
                        }
                        else
                            _dic[g.Name] = g;
                        break;
                    }
            }
        }

        public event EventHandler<GateArgs> GateActivated = (a, b) => { };

        public GateManager(IEnumerable<IServer> serv, string id,IConverter conv)
            : this(serv, id, conv, null, string.Empty)
        {
        }

        public GateManager(IEnumerable<IServer> serv, string id)
            : this(serv, id, new BinaryConverter(), null, string.Empty)
        {
        }

        public GateManager(IEnumerable<IServer> serv)
            : this(serv, Guid.NewGuid().ToString()??"", new BinaryConverter(), null, string.Empty)
        {
        }

        private readonly IConverter _conv;
        private readonly IDataDecorator _decorate;

        /// <summary>
        /// A null decorator falls back to EmptyDecorator. trName, the given name or else the id, is
        /// used only in thread names.
        /// </summary>
        public GateManager(IEnumerable<IServer> serv, string id, IConverter conv, IDataDecorator decorate, string name)
        {
            _conv = conv;
            _servs = serv;
            _decorate = decorate??new EmptyDecorator();
            ID = id;
            // Null servers are skipped.
            foreach (var q in serv)
                if (q != null)
                    q.NewChannelCreated += ServNewChannelCreated;
            // _worker is assigned before Start because Work reads it to name its thread.
            _worker = new Thread(Work) { IsBackground = true , Priority = ThreadPriority.AboveNormal};
            trName = string.IsNullOrEmpty(name) ? id : name;
            _worker.Start();
            _eventer = new Thread(WorkEvents) { IsBackground = true };
            _eventer.Start();
        }

        private void ServNewChannelCreated(object sender, NewChannelArgs e)
        {
            lock (_dicLocker)
            {
                // Each new incoming channel becomes a gate with a GUID name and no queue.
                // _dicLocker is reentrant, so the nested lock inside Add does not block.
                var gate = Add(e.Channel, null);
                _log.DebugFormat("новый гейт на основе нового канала: {0}", gate);
            }
        }

        public Gates.IGate this[string name]
        {
            get
            {
                lock (_dicLocker)
                    return _dic[name];
            }
        }

        public bool Contains(string name)
        {
            lock (_dicLocker)
                return _dic.ContainsKey(name);
        }

        public bool TryGetGate(string name, out Gates.IGate res)
        {
            lock (_dicLocker)
            {
                Gate g;
                // Tries the exact name, then its lower-case form, which matches the lower-cased
                // remote names set on activation.
                var t = _dic.TryGetValue(name, out g) || _dic.TryGetValue(name.ToLower(), out g);
                if (t) res = g;
                else res = null;
                return t;
            }
        }

        private void Work()
        {
            if (_worker.Name == null)_worker.Name = string.Format("TransportWorkThread[{0}_{1}]", trName, AppDomain.GetCurrentThreadId());
            while (_working)
            {
                Gate[] gs;
                lock (_dicLocker) 
                    gs = _dic.Values.ToArray();
                var flag = false;
                foreach (var g in gs)
                {
                    if (g == null) continue;
                    if (!_working) continue;

                    try
                    {
                        // A gate that had packets keeps the loop from sleeping. An exception from
                        // one gate is logged and the other gates still run.
                        flag |= g.Work();

                    }

                    catch (Exception e)
                    {
                        _log.Error("Ошибка в работе гейта", e);
                    }
                }
                if (!flag && _working)
                    Thread.Sleep(WorkPeriodSleep);
            }
        }

        private void WorkEvents()
        {
            var flag = false;

            if (_eventer.Name == null) _eventer.Name = string.Format("TransportEventThread[{0}_{1}]", trName, AppDomain.GetCurrentThreadId());
            // Once _working is false every gate is skipped, flag stays false and the loop ends.
            while (_working || flag)
            {
                Gate[] gs;
                lock (_dicLocker)
                    gs = _dic.Values.ToArray();
                flag = false;
                foreach (var g in gs)
                {
                    if (g == null) continue;
                    if (!_working) continue;
                    try
                    {
                        flag |= g.WorkEvents();
                    }
                    catch (Exception e)
                    {
                        _log.Error(string.Format("Ошибка в гейте {0}", g.Name), e);
                    }
                }
                if (!flag && _working) Thread.Sleep(EventsPeriodSleep);
            }
        }

        public void Dispose()
        {
            // Clearing _working first makes both loops skip their gates and exit. The gates are
            // disposed, then the servers.
            _working = false;
            lock(_dicLocker)
            {
                foreach (var g in _dic)
                    g.Value.Dispose();
                _dic.Clear();
                foreach (var t in _servs)
                    t.Dispose();
            }
        }


        /// <summary>
        /// Enumerates a copy taken under the lock, so the dictionary can change during enumeration.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var l = new List<Gate>();
            lock(_dicLocker)
                foreach (var ev in _dic)
                    l.Add(ev.Value);
            return l.GetEnumerator();
        }

        public override string ToString() {
            // Lists only the names of activated gates.
            return string.Format("[{0}: ({1})]", ID, string.Join(",", GateNames.ToArray()));
        }
    }

    public class GateArgs : EventArgs
    {
        public Gate Gate { get; private set; }

        public GateArgs(Gate g)
        {
            this.Gate = g;
        }
    }
}
