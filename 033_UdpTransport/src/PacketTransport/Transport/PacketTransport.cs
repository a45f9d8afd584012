/*
 * Routes UDP datagrams between a messenger and per-endpoint channels kept in a map keyed by the
 * endpoint's string form. Start launches a background loop that, in each pass, lets the messenger
 * do its socket work and drains its received-packet queue. Packets from known endpoints go to
 * their channel; create-channel packets from unknown endpoints produce new phantom channels. The
 * loop then runs every channel's Work and removes the channels queued by CloseConnection. The map
 * is guarded by _mapLocker and the deletion queue by _deletingChannelsLocker, always taken in that
 * order. The _haveWork event, shared with the messenger, wakes the loop before its polling period
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Threading;
using Common.Interfaces;
using Messaging;


namespace PacketTransport.Transport
{
    /// <summary>
    /// Implements IServer over PacketTransportChannel objects; one instance owns one messenger and
    /// one worker thread.
    /// </summary>
    public sealed class PacketTransport: IServer, IDisposable
    {
        #region INIT
        /// <summary>
        /// Starts with an empty handler so OnCreateChannelPacket can raise it without a null check.
        /// </summary>
        public event EventHandler<NewChannelArgs> NewChannelCreated = (a,e)=>{};

        private object _mapLocker = new object();
        private SortedList<string, PacketTransportChannel> _connectionsMap;
        /// <summary>
        /// Worker loop condition: Set by Start, Reset by Stop; Dispose closes it and sets it to
        /// null, which the loop also checks.
        /// </summary>
        private ManualResetEvent _running = new ManualResetEvent(false);
        private System.Threading.Thread _workThread;
        private PacketTransportMessenger _repository;
        /// <summary>
        /// Filled by CloseConnection from any thread; drained and cleared once per worker-loop
        /// pass.
        /// </summary>
        private LinkedList<PacketTransportChannel> _deletingChannels = new LinkedList<PacketTransportChannel>();
        private readonly object _deletingChannelsLocker = new object();
        /// <summary>
        /// _silence stops the worker from draining received packets and is toggled by Pause;
        /// _active tells whether Start has run without a later Stop.
        /// </summary>
        private bool _silence, _active;
        /// <summary>
        /// Given to the repository in Initialize so the messenger can wake the worker; reset after
        /// each full drain of the received queue.
        /// </summary>
        private ManualResetEvent _haveWork = new ManualResetEvent(false);

        private UdpTransport.ETaskState _taskState = UdpTransport.ETaskState.Stopped;

        /// <summary>
        /// Per-moment counters are cleared by NullingTemporaryValues; the total counters are never
        /// cleared.
        /// </summary>
        private long _sentPerMomentBytes, _receivedPerMomentBytes;
        private long _sentTotalBytes, _receivedTotalBytes;
        private bool _echoState = false;
        public bool EchoState
        {
            get { return _echoState; }
            set { _echoState = value; }
        }

        /// <summary>
        /// Период работы потока в миллисекундах (для разгрузки)
        /// </summary>
        private int _timerPeriod = 100;

        private DateTime _lastNullingTemporaryVars = DateTime.UtcNow;

        /// <summary>
        /// Raised for channels created from incoming create-channel packets, with the packet's
        /// AddInfo value.
        /// </summary>
        [field: NonSerialized]
        public event UdpTransport.Migrate.ConnectionStrNotify AutoAddConnection;

        /// <summary>
        /// Raised when automatic channels are removed, and when an explicit add hits an endpoint
        /// that already has a channel.
        /// </summary>
        [field: NonSerialized]
        public event UdpTransport.Migrate.ConnectionStrNotify AutoDeleteConnection;
#endregion

        private log4net.ILog _log;


        /// <summary>
        /// Opens a UdpSocketMessenger on the given port; the logger takes its name from that
        /// messenger's alias.
        /// </summary>
        public PacketTransport(int port)
        {
            var pmsgr = new global::PacketTransport.Messengers.UdpSocketMessenger(port);
            _repository = new PacketTransportMessenger(pmsgr);
            Initialize();
            _log = log4net.LogManager.GetLogger(pmsgr.Alias);
        }

        public PacketTransport(global::PacketTransport.Messengers.ITransportMessenger messenger)
        {
            _repository = new PacketTransportMessenger(messenger);
            Initialize();
            _log = log4net.LogManager.GetLogger(messenger.Alias);
        }

        /// <summary>
        /// Must run before Start so that the repository already holds _haveWork when the messenger
        /// begins signalling.
        /// </summary>
        private void Initialize()
        {
            _connectionsMap = new SortedList<string, PacketTransportChannel>();
            _repository.HaveWork = _haveWork;
        }

        #region ITransportLevel's routines
       


        private void IncSentBytes(int count)
        {
            _sentTotalBytes += count;
            _sentPerMomentBytes += count;
        }
        private void IncReceivedBytes(int count)
        {
            _receivedTotalBytes += count;
            _receivedPerMomentBytes += count;
        }
        #endregion

        /// <summary>
        /// Dequeues one packet at a time under the queue lock and processes it outside that lock,
        /// so the messenger can keep enqueuing; it stops once the queue is empty.
        /// </summary>
        private void ProcessIncomedMessages()
        {
            bool haveany = true;
            while (haveany)
            {
                haveany = false;
                UdpTransport.PacketTransport.ReceivedPacket p =null;
                Waypoint.Mark("PIM_While", this);
                lock (_repository.MessageQueueLocker)
                {
                    if (_repository.MessageQueue.Count > 0)
                    {
                        haveany = true;
                        p = _repository.MessageQueue.Dequeue();
                        Waypoint.Mark("PIM_HasValue", this);
                    }
                }

                if (haveany)
                {
                                // Packets from endpoints without a mapped channel are dropped,
                                // e.g. those arriving after a channel was removed.
                                if (!p.UnknownEndPoint)
                                {
                                    Waypoint.Mark("PIM_Known", this);
                                    #region Routing
                                    PacketTransportChannel _connection = null;
                                    bool getted = false;
                                    lock (_mapLocker)
                                    {
                                        getted = _connectionsMap.TryGetValue(p.endPoint.ToString(), out _connection);
                                    }
                                    if (getted)
                                    {
                                        _connection.ProcessInputBuffer(p.data, p.data.Length);
                                    }
                                    else { /* Dropped received packet to dead address*/ }
                                    #endregion
                                }
                                else
                                {
                                    Waypoint.Mark("PIM_Unknown", this);
                                    #region Acquire connection endPointadress
                                    // Only packets from which a create-channel config can be
                                    // extracted start a channel; all other unknown-endpoint
                                    // packets are ignored.
                                    byte[] d1 = UdpTransport.PacketTransport.Packets.BasePacket.GetConfigInCreateChannelPacket(p.data);
                                    if (d1 != null)
                                    {
                                        #region Implement active connections
                                        OnCreateChannelPacket(d1, p.endPoint);
                                        Waypoint.Mark("PIM_OnCreateChannelPacket", this);
                                        #endregion
                                    }
                                    #endregion
                                }
                    }
            }
            Waypoint.Mark("PIM_EXIT", this);
            // After this reset, the next wait in Work blocks until the messenger signals again or
            // _timerPeriod elapses.
            _haveWork.Reset();
        }

        public void HaveWork()
        {
            _haveWork.Set();
        }

        /// <summary>
        /// Worker-thread body; it runs until _running is reset or an unexpected exception ends it.
        /// </summary>
        private void Work()
        {
            try
            {
                #region Преподнести сокету, каналам, маршрутизатору
                // Channels added before Start are connected here once; channels added while active
                // connect inside AddChannel.
                lock (_mapLocker)
                {
                    foreach (PacketTransportChannel channel in _connectionsMap.Values)
                    {
                        channel.TryConnect();
                    }
                }
                #endregion

                // WaitOne(1) returns true while _running is set, so a Stop ends the loop after the
                // current pass.
                while (_running != null && _running.WaitOne(1, false))
                {
                    #region Выполнить задания здесь
                    Waypoint.Mark("PT_Work1", this);


                    _repository.Work(); //Отработать socket



                    if (!_silence) {
                    Waypoint.Mark("PacketTransport_ProcessIncomedMessages",this);
                        ProcessIncomedMessages();
                    }

                    // Channel work and removals run under the map lock, so no channel is added or
                    // removed while they run.
                    lock (_mapLocker)
                    {
                        foreach (PacketTransportChannel channel in _connectionsMap.Values)
                        {
                            channel.Work();
                        }

                        #region Delete closed channels
                        // Same lock order as DeleteChannel followed by CloseConnection: map lock
                        // first, then the deletion-queue lock.
                        lock (_deletingChannelsLocker)
                        {
                            foreach (PacketTransportChannel closedChannel in _deletingChannels)
                            {
                                //delete from mapping
                                int keyindex = _connectionsMap.IndexOfValue(closedChannel);
                                // IndexOfValue gives -1 when the channel is already gone, e.g.
                                // when it was queued twice.
                                if (keyindex >= 0)
                                {
                                    _connectionsMap.RemoveAt(keyindex);
                                }

                                //delete from messenger repository
                                _repository.Messenger.DeSubscribeEndPoint(closedChannel.GetEndPoint());
                            }
                        }
                        #endregion
                    }

                    #endregion

                    // Only channels marked IsAutomatic raise AutoDeleteConnection; the queue is
                    // cleared even when no handler exists.
                    lock (_deletingChannelsLocker)
                    {
                        if (AutoDeleteConnection != null)
                        {
                            foreach (PacketTransportChannel closedChannel in _deletingChannels)
                            {
                                if(closedChannel.IsAutomatic)
                                    AutoDeleteConnection(closedChannel, closedChannel.O_AddInfo);
                            }
                        }
                        _deletingChannels.Clear(); 
                    }

                    // Sleeps up to _timerPeriod (100 ms) unless _haveWork is signalled first.
                    _haveWork.WaitOne(_timerPeriod, false);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception logs, marks the transport inactive and stopped, and ends the
                // thread, so a later Start can restart it.
                UdpTransport.Migrate.Logger.WriteDebug(UdpTransport.Migrate.ERegister.All, this,
                    "Критическая ошибка в транспортном уровне!");
                _log.Error("UdpTransport.PacketTransport:Критическая ошибка в транспортном уровне", ex);
                _active = false;
                _taskState = UdpTransport.ETaskState.Stopped;
            }
        }
        #region Work's routines
        private void OnCreateChannelPacket(byte[] data, IPEndPoint endPoint)
        {
            StringBuilder builder = new StringBuilder(System.Text.Encoding.UTF8.GetString(data));
            builder.Append("RemoteIP=" + endPoint.Address.ToString() + ";");
            builder.Append("RemotePort=" + endPoint.Port.ToString() + ";");
            IList<Dictionary<string, string>> connectionOptions = UdpTransport.Str2Dict.str2Dict(builder.ToString());

            if (connectionOptions.Count != 0)
            {
                Dictionary<string, string> connectionOption = connectionOptions[0];

                string localName;
                if (!connectionOption.TryGetValue("LocalName", out localName) || localName == null)
                {
                    return;
                }

                PacketTransportChannel newChannel;

                // newChannel is also set when the endpoint already has a channel, so both events
                // fire in that case too.
                AddConnection(connectionOption, out newChannel,true);
                if (newChannel != null)
                {
                    if (AutoAddConnection != null)
                    {
                        string addinfo = "";
                        // If AddInfo is absent, TryGetValue sets addinfo to null, so handlers get
                        // null rather than an empty string.
                        connectionOption.TryGetValue("AddInfo", out addinfo);
                        AutoAddConnection(newChannel, addinfo);
                    }

                    NewChannelCreated(this, new NewChannelArgs(newChannel, new Header(localName,"")));
                }

            }

        }
        #endregion
        /// <summary>
        /// Only queues the channel; the map removal and messenger unsubscription happen in the next
        /// worker pass, so nothing is removed while the transport is stopped.
        /// </summary>
        internal void CloseConnection(PacketTransportChannel channel)
        {
            lock (_deletingChannelsLocker)
            {
                _deletingChannels.AddLast(channel);
            }
        }

        public int CountChannels
        {
            get
            {
                lock (_mapLocker)
                {
                    return _connectionsMap.Count;
                }
            }
        }
        #region LogRoutines

        private void LogEvent(string msg)
        {
            _log.Info(msg);
        }

        

        private bool LogOnError()
        {
            return UdpTransport.Migrate.Logger.LogOn(UdpTransport.Migrate.EMessageType.Exception);
        }

        private void LogError(string msg)
        {
            UdpTransport.Migrate.Logger.WriteException(UdpTransport.Migrate.ERegister.Console, this, msg);
        }

        #endregion

        #region ITransportLevel's properties routine
        /// <summary>
        /// Returns null when no channel exists for the endpoint.
        /// </summary>
        public IChannel this[IPEndPoint point]
        {
            get { return GetChannel(point); }
        }
        #endregion
        #region Методы управления
        /// <summary>
        /// The first call subscribes the endpoint and creates a non-phantom channel; the second
        /// finds the key already mapped and returns that channel in ch.
        /// </summary>
        public IChannel AddChannel(IPEndPoint to)
        {
            PacketTransportChannel ch;
            var opts = new Dictionary<string, string>();
            opts["RemoteIP"] = to.Address?.ToString() ?? "";
            opts["RemotePort"] = to.Port.ToString() ?? "";
            opts["Lazy"] = "false";
            AddConnection(opts, out ch, false);
            AddChannel(to, opts, out ch, false);
            return ch;
        }
        #endregion
        #region ITransportAdaptor members
        /// <summary>
        /// Does nothing if already active; _running is set before the thread starts so the loop
        /// condition holds on its first check.
        /// </summary>
        public void Start()
        {
            if (_active) return;
            LogEvent("UdpTransport.PacketTransport:Стартует...");
            _repository.StartMessenger();
            _running.Set();
            _workThread = new Thread(new ThreadStart(Work));
            _workThread.IsBackground = true;
            _workThread.Priority = ThreadPriority.AboveNormal;
            _workThread.Name = "PacketTransport" + _workThread.ManagedThreadId.ToString();
            _workThread.Start();
            _taskState = UdpTransport.ETaskState.Started;
            _active = true;
            LogEvent("UdpTransport.PacketTransport:Стартовал");
        }

        /// <summary>
        /// Toggles, so a second call resumes. While silent, the socket and channels still work, but
        /// received packets stay queued.
        /// </summary>
        public void Pause()
        {
            if (!_active) return;
            _silence = !_silence;
            LogEvent("UdpTransport.PacketTransport:Пауза");
        }

        /// <summary>
        /// Channels get BeforeClose while the loop may still run; the thread then has 1000 ms to
        /// exit before it is aborted.
        /// </summary>
        public void Stop()
        {
            if (!_active) return;

            lock (_mapLocker) {
                foreach (PacketTransportChannel pc in _connectionsMap.Values)
                {
                    pc.BeforeClose();
                }
            }

            _active = false;
            _running.Reset();
            _haveWork.Reset();

            if (_workThread != null)
            {
                if (_workThread.IsAlive)
                {
                    if (!_workThread.Join(1000))
                    {
                        _workThread.Abort();
                        LogEvent("UdpTransport.PacketTransport:WorkThread aborted");
                    }
                }
            }
            _workThread = null;
            _taskState = UdpTransport.ETaskState.Stopped;
            LogEvent("UdpTransport.PacketTransport:Остановлен");
        }

        public UdpTransport.ETaskState TaskState
        {
            get
            {
                return _taskState;
            }
        }

        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting true on an inactive transport calls Start, and setting false on an
                // active one calls Stop; other cases do nothing.
                if (!_active & value) Start();
                if (_active && !value) Stop();
            }
        }
        #endregion

        /// <summary>
        /// The repository is disposed before Stop, and the events are closed only after Stop has
        /// ended the worker.
        /// </summary>
        public void Dispose()
        {
            _repository.Dispose();
            _silence = true;
            Stop();
            if (_running != null) { _running.Close(); _running = null; }
            if (_haveWork != null) { _haveWork.Close(); _haveWork = null; }

        }


        #region ITransportLevel's Channels routines
        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it without holding
        /// _mapLocker.
        /// </summary>
        public LinkedList<UdpTransport.ITransportChannel> GetChannels()
        {
            LinkedList<UdpTransport.ITransportChannel> result = new LinkedList<UdpTransport.ITransportChannel>();
            lock (_mapLocker)
            {
                foreach (UdpTransport.ITransportChannel c in _connectionsMap.Values)
                {
                    result.AddLast(c);
                }
            }
            return result;
        }
        #endregion





        /// <summary>
        /// Removes "Transport" from the caller's dictionary. If the key exists, it returns false
        /// with the existing channel; otherwise the new channel connects now only when active, and
        /// Work connects it at start otherwise.
        /// </summary>
        public bool AddChannel(IPEndPoint endPoint, Dictionary<string, string> options, out PacketTransportChannel channel, bool isPhantom)
        {
            if (options.ContainsKey("Transport")) options.Remove("Transport");
            string key = endPoint.ToString();
            lock (_mapLocker)
            {
                if (_connectionsMap.ContainsKey(key))
                {
                    channel = _connectionsMap[key];
                    return false;
                }
                else
                {
                    var newChannel = new PacketTransportChannel(endPoint, _repository.Messenger, this,_repository.Messenger.Alias, isPhantom);
                    newChannel.ApplyOptions(options);
                    _connectionsMap.Add(key, newChannel);
                    if (_active) { newChannel.TryConnect(); }
                    channel = newChannel;
                    LogEvent("UdpTransport.PacketTransport:Добавлен канал " + endPoint.ToString());
                    return true;
                }
            }
        }

        /// <summary>
        /// BeforeClose runs at once, but the channel stays in the map until the next worker pass;
        /// true only means it was queued.
        /// </summary>
        public bool DeleteChannel(IPEndPoint endPoint)
        {
            string key = endPoint.ToString();
            lock (_mapLocker)
            {
                if (!_connectionsMap.ContainsKey(key)) return false;
                else
                {
                    PacketTransportChannel oldChannel = _connectionsMap[key];
                    oldChannel.BeforeClose();
                    CloseConnection(oldChannel); //temp decission
                    LogEvent("UdpTransport.PacketTransport:Удалён канал " + endPoint.ToString());
                    return true;
                }
            }
        }

        #region ITransportLevel's statistic routines
        /// <summary>
        /// These counters are read without a lock.
        /// </summary>
        public long TotalBytesReceived
        {
            get { return _receivedTotalBytes; }
        }

        public long TotalBytesSended
        {
            get { return _sentTotalBytes; }
        }

        public long TemporaryBytesReceived
        {
            get { return _receivedPerMomentBytes; }
        }

        public long TemporaryBytesSended
        {
            get { return _sentPerMomentBytes; }
        }

        public void NullingTemporaryValues()
        {
            _sentPerMomentBytes = 0;
            _receivedPerMomentBytes = 0;
            _lastNullingTemporaryVars = DateTime.UtcNow;
        }

        public DateTime LastTimeNulling
        {
            get { return _lastNullingTemporaryVars; }
        }

        /// <summary>
        /// Transport-level values are constants here; per-channel data comes from
        /// GetChannelStatistic.
        /// </summary>
        public EConnectionState GetConnectionState()
        {
            return EConnectionState.Enabled;
        }

        public double? GetPercentDownloadedInLastPacket()
        {
            return null;
        }

        public double? GetPercentUploadedInLastPacket()
        {
            return null;
        }

        public IPEndPoint GetEndPoint()
        {
            return null;
        }
        #endregion

        /// <summary>
        /// The foreach casts each channel to ITransportStatistic; the list is a copy taken under
        /// the map lock.
        /// </summary>
        public LinkedList<UdpTransport.Statistic.ITransportStatistic> GetChannelStatistic()
        {
            LinkedList<UdpTransport.Statistic.ITransportStatistic> result = new LinkedList<UdpTransport.Statistic.ITransportStatistic>();
            lock (_mapLocker)
            {
                foreach (UdpTransport.Statistic.ITransportStatistic c in _connectionsMap.Values)
                {
                    result.AddLast(c);
                }
            }
            return result;
        }












        /// <summary>
        /// Requires RemoteIP and RemotePort, which are parsed and then removed from the caller's
        /// dictionary. A successful subscription creates the channel through AddChannel. Otherwise
        /// the mapped channel is returned; a non-phantom call raises AutoDeleteConnection for it
        /// and calls MakeStatic on it, while a phantom call leaves it unchanged. Either way the
        /// result is false.
        /// </summary>
        public bool AddConnection(Dictionary<string, string> options, out PacketTransportChannel channel,bool isPhantom)
        {

            IPEndPoint endPoint = new IPEndPoint(System.Net.IPAddress.Parse(options["RemoteIP"]), int.Parse(options["RemotePort"]));

            options.Remove("RemoteIP");
            options.Remove("RemotePort");
            channel = null;
            lock (_mapLocker)
            {
                if (_repository.Messenger.SubscribeEndPoint(endPoint))
                {
                    return AddChannel(endPoint, options, out channel, isPhantom);
                }
                else
                {
                    channel =_connectionsMap[endPoint.ToString()];
                    if (!isPhantom)
                    {
                        if (AutoDeleteConnection != null)
                        {
                            AutoDeleteConnection(channel, _connectionsMap[endPoint.ToString()].O_AddInfo);
                        }
                        channel.MakeStatic();
                    }

                    return false;
                }
            }
        }


        /// <summary>
        /// Returns true only when both the unsubscription and DeleteChannel succeed; the channel
        /// itself leaves the map in the next worker pass.
        /// </summary>
        public bool DeleteConnection(Dictionary<string, string> options)
        {

            IPEndPoint endPoint = new IPEndPoint(System.Net.IPAddress.Parse(options["RemoteIP"]), int.Parse(options["RemotePort"]));
            options.Remove("RemotePort");
            options.Remove("RemoteIP");
            if (_repository.Messenger.DeSubscribeEndPoint(endPoint))
                if (DeleteChannel(endPoint))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns null when the endpoint has no channel.
        /// </summary>
        public PacketTransportChannel GetChannel(IPEndPoint endPoint)
        {
            string key = endPoint.ToString();
            lock (_mapLocker)
            {
                return (_connectionsMap.ContainsKey(key)) ? _connectionsMap[key] : null;
            }
        }

        /// <summary>
        /// Falls back to an empty list when no repository exists.
        /// </summary>
        public LinkedList<UdpTransport.Statistic.IMessengerStatistic> GetMessengersStatistic()
        {
            if (_repository != null)
            {
                return _repository.GetMessengersStatistic(); 
            }
            else return new LinkedList<UdpTransport.Statistic.IMessengerStatistic>();
        }

    }
}
