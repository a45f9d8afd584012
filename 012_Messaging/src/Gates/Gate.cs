/*
 * Joins one channel with one persistent outgoing message queue and an in-memory incoming buffer.
 * GateManager's worker thread calls Work, which drains packets from the channel. Header packets
 * count as the handshake, and all other packets are unpacked into _q. Work activates the gate once
 * headers have gone both ways, and at most every two seconds it calls Send to push a batch from
 * Queue into the channel. The event thread calls WorkEvents, which deserializes buffered messages
 * and raises Received only while the gate is activated. Outgoing messages leave Queue only when
 * the channel reports the send complete, and per-name counters are shared through a static
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.Converters;
using Common.Decorators;
using Common.Interfaces;
using Common.Utils;
using log4net;

namespace Messaging.Gates
{
    ///<summary>
    ///    Гейт
    ///</summary>
    /// <example>
    ///  Гейт, настроенный на работу с пятым портом в локальной сети
    /// <code> 
    /// gate = new Gate(new TcpChannel("ip", 5), new InMemmoryMessageQueue());
    /// </code> 
    /// </example>
    public class Gate : IGate
    {
        /// <summary>
        ///     Период попытки отправки из хранилища
        /// </summary>
        private const double TrySendPeriod = 2;

        private string _name;

        /// <summary>
        ///     Имя гейта определяется именем сервера.
        ///     Устанавливается удалённой частью при рукопожатии
        /// </summary>
        public string Name {
            get { return _name; }
            set {
                // Renaming switches _stat to the counters of the new name, then replaces the name
                // and raises NameChanged so GateManager can rekey its dictionary.
                if (_name == value) return;
                SetStat(value);
                _log.DebugFormat("гейт переименован {0} -> {1}", _name, value);
                _name = value;
                NameChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Counters are static and keyed by gate name. Gates that share a name, including one that
        /// replaces another after a rename, share SentQty, ReceivedQty and AddedQty.
        /// </summary>
        private static readonly IDictionary<string, Stat<double>> DicStat = new Dictionary<string, Stat<double>>();
        private static readonly object DicStatLocker = new object();

        private void SetStat(string name)
        {
            lock (DicStatLocker)
            {
                // Only the first gate with a given name creates and zeroes the counters; later
                // gates reuse them.
                if (!DicStat.ContainsKey(name))
                {
                    DicStat.Add(name, new Stat<double>());
                    DicStat[name]["SentQty"] = 0;
                    DicStat[name]["ReceivedQty"] = 0;
                    DicStat[name]["AddedQty"] = 0;
                }
                _stat = DicStat[name];
            }
        }

        /// <summary>
        ///     Создали только что
        /// </summary>
        /// <param name="name"> Имя гейта </param>
        /// <param name="ch"> Канал связи </param>
        /// <param name="q"> Очередь сообщений </param>
        /// <param name="conv"> Конвертер из объекта в последовательность байт </param>
        /// <param name="decor"></param>
        /// <param name="local"> Локальный заголовок </param>
        /// <param name="useStaticName"> Использовать статическое имя? </param>
        /// <param name="logger"> Логер </param>
        /// <param name="disableSendOnStart"> Запретить отправки после создания </param>
        internal Gate(string name, IChannel ch, INativeMessageQueue q, IConverter conv, IDataDecorator decor,
                      IHeader local, bool useStaticName, ILog logger, bool disableSendOnStart)
            : this(name, ch, q, conv, decor, local, disableSendOnStart, logger)
        {
            _staticName = useStaticName;
        }

        internal event EventHandler NameChanged = (a, b) => { };

        /// <summary>
        /// Holds incoming messages already unpacked from channel packets until WorkEvents delivers
        /// them. It is guarded by _qLocker because Work and WorkEvents run on different threads.
        /// </summary>
        private readonly Queue<byte[]> _q = new Queue<byte[]>();
        private readonly object _qLocker = new object();

        /// <summary>
        /// Maximum number of queued messages in one outgoing batch, kept within 1..255 by
        /// PackageSize.
        /// </summary>
        private int _packSize = 100;
        private DateTime _lastTry = DateTime.MinValue;

        private DateTime _lastSentHeader = DateTime.MinValue;
        private DateTime _lastReceivedHeader = DateTime.MinValue;

        private readonly Random _random = new Random();

        /// <summary>
        ///    Метоод получения управления гейтом после активации
        /// </summary>
        public event EventHandler Activated = (a, b) => { };

        /// <summary>
        ///     Событие получения сообщения
        /// </summary>
        public event EventHandler<ObjectArgs> Received = (a, b) => { };

        /// <summary>
        ///     Событие разрыва соединения
        /// </summary>
        public event EventHandler Disconnected = (a, b) => { };

        /// <summary>
        ///     Создали только что
        /// </summary>
        /// <param name="name"> Имя гейта </param>
        /// <param name="ch"> Канал связи </param>
        /// <param name="q"> Очередь сообщений </param>
        /// <param name="conv"> Конвертер из объекта в последовательность байт </param>
        /// <param name="decor"></param>
        /// <param name="local"> Локальный заголовок </param>
        /// <param name="disableSendOnStart"> Запретить отправки после создания </param>
        /// <param name="logger"> Логер </param>
        internal Gate(string name, IChannel ch, INativeMessageQueue q, IConverter conv, IDataDecorator decor,
                      IHeader local, bool disableSendOnStart, ILog logger)
        {
            // Channel events are subscribed here and detached again in Dispose.
            DisableSend = disableSendOnStart;
            SetStat(name);
            _decor = decor;
            _conv = conv;
            _name = name;
            Channel = ch;
            Queue = q;
            _local = local;
            Channel.SendCompleted += ChannelSendCompleted;
            Channel.AfterConnect += ChannelAfterConnect;
            Channel.AfterDisconnect += ChannelAfterDisconnect;
            _log = logger;
        }

        /// <summary>
        /// Takes over another gate's Received and BeforeSend handlers. It runs that gate's Work
        /// once to pull packets still waiting in its channel, then copies its undelivered incoming
        /// messages, so none are lost when this gate replaces it.
        /// </summary>
        internal void CloneEvents(Gate g)
        {
            Received = g.Received;
            BeforeSend = g.BeforeSend;
            g.Work();
            lock (_qLocker)
                foreach (var ba in g._q) 
                    _q.Enqueue(ba);
        }

        private void ChannelAfterConnect(object sender, EventArgs e)
        {
            // After a connect the handshake starts over. Backdating _lastTry by one second makes
            // the next send attempt come about one second later instead of two.
            _headerSent = _headerReceived = false;
            _lastTry = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(1));
        }

        private void ChannelAfterDisconnect(object sender, EventArgs e)
        {
            Disconnected(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Запрещена ли отрпавка
        /// </summary>
        [DefaultValue(true)]
        public bool DisableSend { get; set; }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ChannelSendCompleted(object sender, SendCompleteArgs e)
        {
            // Header sends carry the string Header as metadata; data sends carry the number of
            // messages in the batch.
            if (e.Meta is String && ((string)e.Meta) == "Header")
            {
                if (e.Successfull)
                {
                    _headerSent = true;
                    _lastSentHeader = DateTime.Now;
                }
                return;
            }
            var count = (int)e.Meta;
            if (e.Successfull)
            {
                // Messages leave the persistent queue only after a successful send. count is the
                // number taken from the queue top, including any that BeforeSend cancelled, so
                // cancelled messages are removed as well.
                Queue.Dequeue(count);
                lock (_stat)
                    _stat["SentQty"] += count;
            }
            else if (e.Successfull) Send(false);
        }

        private readonly bool _staticName;

        ///<summary>
        ///     Размер внутренних пакетов
        ///</summary>
        public int PackageSize {
            get { return _packSize; }
            set {
                // Values outside 1..255 are rejected.
                if (value > 255 || value <= 0) // обязательно иначе отменить
                    throw new ArgumentException("invalid pack size");

                _log.DebugFormat("Гейт {0} размер пакета изменён на {1}", _name, value);
                _packSize = value;
            }
        }

        /// <summary>
        /// Each message is deserialized only for the BeforeSend handlers; a handler that sets
        /// Cancel keeps it out of the batch.
        /// </summary>
        private byte[][] Filter(ICollection<byte[]> inp)
        {
            var lst = new List<byte[]>(inp.Count);
            foreach (var ba in inp)
            {
                var arg = new BeforeSendArgs(_conv.Deserialize(ba));
                BeforeSend(this, arg);
                if (!arg.Cancel) lst.Add(ba);
            }
            return lst.ToArray();
        }

        private long cnt;

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Send(bool canHeader)
        {
            // Each call restarts the two-second period that Work checks.
            _lastTry = DateTime.UtcNow;
            if (DisableSend == false)
                if (_headerSent && _headerReceived)
                {
                    // Takes up to _packSize messages and cuts the batch before the message that
                    // pushes the running size over _maxPacketLength. The first message is always
                    // kept, even if it is larger. Example: with a limit of 100 and messages of 60,
                    // 30 and 20 bytes, the running sizes are 60, 90 and 110, so num becomes 2.
                    var ls1 = Queue.Top(_packSize).ToList();
                    var num = ls1.Count;
                    var qLen = 0;
                    for (var i = 0; i < ls1.Count; i++)
                    {
                        qLen += ls1[i].Length;
                        if (qLen > _maxPacketLength && i > 0)
                        {
                            num = i;
                            break;
                        }
                    }
                    var ls = ls1.Take(num).ToArray();
                    if (num > 0)
                    {
                        if (BeforeSend != null)
                            ls = Filter(ls);
                        // The batch is packed by Patcher, wrapped by the decorator and queued on
                        // the channel, with num as the metadata ChannelSendCompleted reads.
                        Channel.Enqueue(_decor.Decorate(Patcher.Patch(ls)), num);
                        cnt++;
                        // Every hundredth batch logs the queue state.
                        if (cnt%100 == 0 && Queue != null)
                        {
                            _log.InfoFormat(Queue.ToString());
                        }
                    }
                }
                else if (canHeader) Channel.Enqueue(Header.Serialize(_local), "Header");
        }

        private readonly ILog _log;

        #region работа

        /// <summary>
        ///     Получение сообщений
        /// </summary>
        public bool WorkEvents()
        {
            // Counts are read under the lock, but messages are deserialized and raised outside it,
            // so Work can keep adding while handlers run.
            int cc;
            lock (_qLocker) cc = _q.Count;
            // Nothing is delivered before activation; buffered messages wait until IsActivated is
            // true.
            if (IsActivated && cc > 0)
            {
                do
                {
                    byte[] q;
                    lock (_qLocker)
                        q = _q.Dequeue();
                    lock (_stat)
                        _stat["ReceivedQty"]++;
                    var obj = _conv.Deserialize(q);
                    Received(this, new ObjectArgs(obj));
                    lock (_qLocker) cc = _q.Count;
                } while (cc > 0);
            }
            // Always returns false, so GateManager's event loop sleeps after every pass.
            return false;
        }

        /// <summary>
        /// Size limit in bytes for the messages of one outgoing batch.
        /// </summary>
        private const int _maxPacketLength = 68157440;
        /// <summary>
        ///     Отправка сообщений
        /// </summary>
        public bool Work()
        {
            // Reports whether any packet was waiting, which keeps the manager's worker loop from
            // sleeping.
            var ret = Channel.Count > 0;
            while (Channel.Count > 0)
            {
                var packet = Channel.Dequeue();
                IHeader nh;
                // A packet that parses as a header replaces the remote header. Any other packet is
                // undecorated and split by Patcher into messages added to _q.
                if (Header.TryDesirialize(packet, out nh))
                {
                    _remote = nh;
                    if (_remote != null)
                    {
                        _headerReceived = true;
                        // On each received header, when the last successful header send is over a
                        // minute old, there is a one-in-two chance that _headerSent is cleared.
                        // The next Send(true) then resends the header, and IsActivated is false
                        // until it succeeds.
                        if (_random.Next(2) == 0)
                            if ((DateTime.Now - _lastSentHeader).TotalMinutes > 1)
                                _headerSent = false;

                        // A header after more than a minute of silence requests activation again.
                        // The first header always does, since _lastReceivedHeader starts at
                        // MinValue.
                        if ((DateTime.Now - _lastReceivedHeader).TotalMinutes > 1)
                            _needActivate = true;

                        _lastReceivedHeader = DateTime.Now;
                    }
                }
                else
                    lock (_qLocker)
                        foreach (var ba in Patcher.Depatch(_decor.Undecorate(packet)))
                            _q.Enqueue(ba);
            }
            // Activation needs both header flags and a pending request. Unless the name is static,
            // the gate first renames itself to the remote name in lower case. This may raise
            // NameChanged and let the manager merge it with an older gate of that name.
            if (_headerReceived && _headerSent && _needActivate && _remote != null)
            {
                if (_staticName == false && !String.IsNullOrEmpty(_remote.Name)) Name = _remote.Name.ToLower();

                // A disposed gate clears the request without raising Activated.
                if (_disposed)
                {
                    _needActivate = false;
                    return ret;
                }
                Activated(this, new EventArgs());
                _needActivate = false;
            }
            // Sends at most once per TrySendPeriod seconds, and only when the channel can send.
            if ((DateTime.UtcNow.Subtract(_lastTry).TotalSeconds > TrySendPeriod) && Channel.CanSend)
                Send(true);
            return ret;
        }

        #endregion работа

        #region реализация IGate

        /// <summary>
        ///     Канал связи
        /// </summary>
        ///<example>
        /// В данном примере приём сообщений происходит через пятый порт
        /// <code> var transport = new Gate(new TcpChannel("ip", 5), new InMemmoryMessageQueue()); </code>
        /// <code> transport.Event += (sender, arg)=> { var message = arg.Object as MyClass;}; </code>
        /// <seealso cref="Received"/>
        ///</example>
        public IChannel Channel { get; internal set; }

        /// <summary>
        ///     Хранилище сообщений
        /// </summary>
        public INativeMessageQueue Queue { get; set; }

        /// <summary>
        ///      Событие перед посылкой сообщения
        /// </summary>
        public event EventHandler<BeforeSendArgs> BeforeSend;

        /// <summary>
        ///     Уже произошло обнмен заголовками и обмен имён - фактически готовы к обмену сообщения
        /// </summary>
        public bool IsActivated
        {
            // True once both headers have been exchanged and the activation step in Work has run.
            get { return _headerReceived && _headerSent && !_needActivate; }
        }

        /// <summary>
        ///     Отправка сообщения
        /// </summary>
        /// <param name="obj"> 'Отправляемое сообщение'</param>
        public void Send(object obj)
        {
            // Without a queue the message is dropped. GateManager creates gates for incoming
            // channels without one, until a rename hands them the queue of an older gate.
            if (Queue == null) return;
            var arr = _conv.Serialize(obj);
            Queue.Enqueue(arr);
            lock (_stat)
                _stat["AddedQty"]++;
        }

        /// <summary>
        ///     В очереди на отправку
        /// </summary>
        public int Count
        {
            // Returns Channel.Count, the same count Work uses to drain incoming packets.
            get { return Channel.Count; }
        }
        #endregion реализация IGate

        private readonly IConverter _conv;
        private readonly IDataDecorator _decor;

        /// <summary>
        ///     Удалённый заголовок
        /// </summary>
        private IHeader _remote;

        /// <summary>
        ///     Локальный заголовок
        /// </summary>
        private readonly IHeader _local;

        private bool _headerSent;
        private bool _headerReceived;
        /// <summary>
        /// Volatile because Work sets and clears it on the worker thread while IsActivated reads it
        /// on the event thread.
        /// </summary>
        private volatile bool _needActivate;

        public override string ToString() {
            return Name;
        }

        private Stat<double> _stat;
        public double SendedQty {get {return _stat[ "SentQty"]; }}
        public double ReceivedQty { get { return _stat[ "ReceivedQty"]; } }
        public double AddedQty { get { return _stat["AddedQty"]; } }

        public bool EmptySend
        {
            // Peeks at one message to see whether anything remains to send.
            get { return Queue.Top(1).Length == 0; }
        }

        public bool EmptyReceive
        {
            get
            {
                // Empty only when both the unpacked buffer and the channel have nothing left.
                lock (_qLocker)
                    return _q.Count() == 0 && Channel.EmptyReceive;
            }
        }

        private bool _disposed;

        public void Dispose()
        {
            // Setting _disposed first keeps Work from raising Activated during teardown.
            _disposed = true;
            if (Channel != null)
            {
                Channel.SendCompleted -= ChannelSendCompleted;
                Channel.AfterConnect -= ChannelAfterConnect;
                Channel.AfterDisconnect -= ChannelAfterDisconnect;
                Channel.Dispose();
            }
            if (Queue != null) Queue.Dispose();
            Received = null;
        }

        public void Clear(Predicate<IMessageQueueObject> pr)
        {
            // Each stored item is deserialized and wrapped with its added time, so the predicate
            // sees the message object instead of bytes.
            Queue.Clear(t => pr(new Common.Interfaces.Impl.MessageQueueObject(_conv.Deserialize(t.Data),t.AddedTime)));
        }
    }
}
