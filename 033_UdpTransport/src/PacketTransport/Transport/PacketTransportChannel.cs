/*
 * Provides a reliable, message-based channel to one remote endpoint on top of a shared transport
 * messenger. Outgoing messages get a one-byte type prefix (encrypted or plain). SendingMessage
 * cuts them into MTU-sized packets, which are sent in windows and resent until every packet is
 * confirmed. Incoming data packets are reassembled by ReceivingMessage, confirmed, unwrapped,
 * queued and raised as events. The owner transport calls Work over and over: it times out stalled
 * sends, drives the Offline/Enabled/Connected state machine with pings or create-channel packets,
 * and resends late windows, while BasePacket.ActionOnPacket parses raw input and calls back into
 * the On*Packet handlers. PacketTransportMessenger wraps a messenger with a received-packet queue
 * and a wait handle.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using UdpTransport;
using UdpTransport.Migrate;
using UdpTransport.Statistic;
using UdpTransport.PacketTransport;
using UdpTransport.PacketTransport.Packets;
using UdpTransport.PacketTransport.PacketManagers;
using Common.Interfaces;

namespace PacketTransport.Transport
{ 
    /// <summary>
    /// One instance serves one remote endpoint. It derives from MarshalByRefObject, and together
    /// with InitializeLifetimeService returning null this lets it be used across remoting
    /// boundaries without its lease expiring.
    /// </summary>
    public class PacketTransportChannel : MarshalByRefObject, ITransportChannel, ITransportStatistic, IStatistic, IPacketManager, IChannel, IQueue<byte[]>, IDisposable, IChannelStat
    {

        /// <summary>
        /// Byte counters come in pairs: the totals only grow, while the per-moment values are set
        /// back to zero by NullingTemporaryValues. Sent bytes are added in SendData and received
        /// bytes in ProcessInputBuffer.
        /// </summary>
        private long _sentTotalBytes = 0;
        private long _sentPerMomentBytes = 0;

        private long _receivedTotalBytes = 0;
        private long _receivedPerMomentBytes = 0;

        /// <summary>
        /// The field-targeted NonSerialized attribute keeps the compiler-generated delegate field
        /// out of serialization, so subscribers are not serialized along with the channel.
        /// </summary>
        [field: NonSerialized]
        public event ConnectionNotify Enabled;

        [field: NonSerialized]
        public event ConnectionNotify Connect;

        [field: NonSerialized]
        public event ConnectionNotify Disconnect;

        [field: NonSerialized]
        public event IncomingData IncomingCommand;

        [field: NonSerialized]
        public event ConnectionNotify SendSuccessfull;

        [field: NonSerialized]
        public event ConnectionNotify SendFailure;

        [field: NonSerialized]
        public event TransportChannelNotify ChannelNotify;

        /// <summary>
        /// Lets derived types report a state change; nothing happens when no handler is attached.
        /// </summary>
        protected void RaiseChannelNotify(EConnectionState state)
        {
            if (ChannelNotify != null)
                ChannelNotify(state);
        }

        /// <summary>
        /// The connection state machine. Offline pings slowly through TryConnect. A matching ping
        /// or a ping reply moves to Connected through OnPing. A no-connection packet moves to
        /// Enabled. Too many unanswered pings, or a close packet, move back to Offline.
        /// </summary>
        private EConnectionState _connectionState;

        public EConnectionState State { get { return _connectionState; } }
       
        /// <summary>
        /// The single outgoing message in flight, guarded by _sendingMessageSync. Send refuses a
        /// new message while this one still waits for confirmations.
        /// </summary>
        private SendingMessage _sendingMessage = null;

        /// <summary>
        /// Marks the last NullingTemporaryValues call and is reported through LastTimeNulling.
        /// </summary>
        private DateTime _lastNullingTemporaryVars = DateTime.UtcNow;
        /// <summary>
        /// Starts at MinValue, so the first interval check in TryConnect, ControlPing or
        /// TryCreateRemoteChannel passes at once.
        /// </summary>
        private DateTime _lastPingedTime = DateTime.MinValue;

        private long _qtySent = 0;
        private long _qtyReceived = 0;

        /// <summary>
        /// A private copy of the endpoint passed to the constructor. It is the destination for
        /// every SendData call.
        /// </summary>
        private readonly IPEndPoint _IPEndPoint;

        /// <summary>
        /// Reassembles the incoming message. O_WindowSize keeps its WindowSize in step with the
        /// send window.
        /// </summary>
        private readonly ReceivingMessage _receivingMessage = new ReceivingMessage();

        private DateTime _lastIncomingTime;         // Время последнего прихода пакета
        private int _tryPingCnt = 0;                // Количество отправленных пингов
        private readonly global::PacketTransport.Messengers.ITransportMessenger _sender;  // Отправщик
        private readonly PacketTransport _owner;     // Ссылка на транспорт
        private DateTime _lastSendTime;             // время последней отправки
        /// <summary>
        /// Set at the end of Send. Work compares it with _timeOutPeriod to abandon a message that
        /// takes too long.
        /// </summary>
        private DateTime _startSending = DateTime.UtcNow;             // Начало отправки
        
        private readonly object _sendingMessageSync = new object();   // Объект синхронизации

        private CryptoSystem _crypto;

        /// <summary>
        /// Reported by IsAutomatic. MakeStatic clears it.
        /// </summary>
        private bool _phantom;   
        /// <summary>
        /// Chooses what Work does in the Enabled state: lazy channels only ping, otherwise
        /// TryCreateRemoteChannel sends the local options to the peer. GetOptions leaves this
        /// option out.
        /// </summary>
        private bool _lazy = true;

        private readonly ILog _log;

        private readonly string _transportName = "";

        private void NotifyThanStateChanged(string shortMsg, string fullMsg, Importance imp)
        {
        }

        private void NotifyThanStateChanged(string shortMsg, Importance imp)
        {
        }

        /// <summary>
        /// Properties with the O_ prefix are the channel options. ApplyOptions sets them by name
        /// through reflection, and GetOptions serializes them.
        /// </summary>
        public int O_MTU { get { return _MTU; } set { _MTU = value; } }
        public int O_WindowSize
        {
            get { return _windowSize; }
            set
            {
                // Any invalid size falls back to 1 instead of being clamped. The upper limit
                // depends on the current MTU: with MTU 1024, (1024 - 5) / 4 = 254 in integer
                // division, so 254 is accepted and 255 becomes 1. An MTU set after the window is
                // not checked again.
                if (value < 1 || value > 255)
                    value = 1;
                if ((_MTU - 5)/4 < value)
                    value = 1;
                _windowSize = value;
                _receivingMessage.WindowSize = value;
            }
        }
        public int O_OfflinePingPeriod { get { return _offlinePingPeriod; } set { _offlinePingPeriod = value; } }
        public int O_OnlinePingPeriod { get { return _onlinePingPeriod; } set { _onlinePingPeriod = value; } }
        public int O_OnlineSilenceTime { get { return _onlineSilenceTime; } set { _onlineSilenceTime = value; } }
        public int O_TryCreateRemoteChannelPeriod { get { return _tryCreateChannelPeriod; } set { _tryCreateChannelPeriod = value; } }
        public string O_LocalName { get; set; }
        public int O_TimeOut { get { return _timeOutPeriod; } set { _timeOutPeriod = value; } }
        public int O_ConfirmTimeWait { get { return _confirmTimeWait; } set { _confirmTimeWait = value; } }
        public int O_PingCount { get { return _maxTryPingCnt; } set { _maxTryPingCnt = value; } }
        public int O_PingTimeOut { get { return _pingTimeOutPeriod; } set { _pingTimeOutPeriod = value; } }
        public string O_Alias { get { return _alias; } set { _alias = value; } }
        public bool O_Lazy { get { return _lazy; } set { _lazy = value; } }
        public string O_Transport { get { return _transportName; } }
        public string O_AddInfo { get { return _addInfo; } set { _addInfo = value; } }
        /// <summary>
        /// When a password is set, CryptoSystem encrypts outgoing messages, decodes type-1 messages
        /// in Patch, and adds an identity to pings. With no password the channel sends plain
        /// messages and identity-free pings.
        /// </summary>
        public string O_Password
        {
            get { return _password ?? ""; }
            set { 
                // An empty password is stored as null, so no CryptoSystem is built for it. The
                // getter turns null back into an empty string.
                if (value.Equals(""))
                    value = null;
                _password = value;
                if (_password != null)
                    _crypto = new CryptoSystem(_password);
                else
                    _crypto = null;
            }
        }

        private string _alias = "";
        private string _addInfo = "";
        
        private int _maxTryPingCnt = 5;                                 // Максимальное количество пингов
        private int _pingTimeOutPeriod = 3000;                          // Таймаут ответа на пинг
        private int _confirmTimeWait = 2000;                            // Таймаут ответа на подтверждение пакета
        private int _offlinePingPeriod = 20000;                         // Период пинга в оффлайне
        private int _onlinePingPeriod = 2000;                           // Период пинга в онлайне
        private int _onlineSilenceTime = 3000;                          // Период тишины до включения пингов в онлайне
        /// <summary>
        /// How often, in milliseconds, a non-lazy channel in the Enabled state resends its
        /// create-channel request.
        /// </summary>
        private int _tryCreateChannelPeriod = 20000;

        /// <summary>
        /// With int.MaxValue milliseconds (about 24.8 days), the stalled-send check in Work
        /// practically never fires unless O_TimeOut is set.
        /// </summary>
        private int _timeOutPeriod = int.MaxValue;                      // Таймаут отправки данных

        private int _MTU = 1024;                                        // Размер пакета
        private int _windowSize = 1;                                    // Размер окна одновременно отправленных пакетов

        private string _password = "";

        /// <summary>
        /// Used in the Enabled state when O_Lazy is false. Every _tryCreateChannelPeriod it sends
        /// the options from GetOptions as UTF-8 in a CreateChannelPacket. It shares _tryPingCnt
        /// with the pings, so with the default of 5, the sixth due attempt declares the channel
        /// Offline instead. OnPing or OnNoConnectionPacket resets the count.
        /// </summary>
        private void TryCreateRemoteChannel()
        {
            if (DateTime.UtcNow.Subtract(_lastPingedTime).TotalMilliseconds > _tryCreateChannelPeriod)
            {
                if (_maxTryPingCnt <= _tryPingCnt)
                {
                    _connectionState = EConnectionState.Offline;
                    OnDisconnect();
                }
                else
                {
                    var byteConfig = Encoding.UTF8.GetBytes(GetOptions());
                    SendData(new CreateChannelPacket(byteConfig).getPacket());
                    _lastPingedTime = DateTime.UtcNow;
                    _tryPingCnt++;
                }
            }
        }

        /// <summary>
        /// Sends the packets that SendingMessage picks for the current window, all under the send
        /// lock. It logs the first send of a message and every LogEvery-th send after it.
        /// </summary>
        private void ProcessSend()
        {
            // Set before sending, so Work waits a full _confirmTimeWait from this moment before it
            // resends.
            _lastSendTime = DateTime.UtcNow;

            lock (_sendingMessageSync)
            {
                if (_sendingMessage != null && _sendingMessage.WaitForConfirm)
                {
                    var list = _sendingMessage.GetNeedSendPackets(_windowSize);
                    foreach (var packet in list)
                    {
                        SendData(packet);
                        if (_currentSendingOperation == 0)
                            _log.DebugFormat("Отправка пакета {0} началась", _sendingMessage.CurrentId);
                        else if (_currentSendingOperation % LogEvery == 0)
                            _log.DebugFormat("Отправка пакета {0}, отправлено {1:0.0}%, операция №{2}", _sendingMessage.CurrentId,
                                             _sendingMessage.getPercentUploaded(), _currentSendingOperation);
                        _currentSendingOperation++;
                        // Yields the rest of the time slice between packets in a window.
                        Thread.Sleep(0);
                    }
                }
            }
        }

        /// <summary>
        /// Called repeatedly by the owner. Resends happen only while Connected. Example with
        /// defaults: Send sets _lastSendTime to MinValue, so the next Work sends the first window
        /// at once; if no confirmation arrives, Work resends every time more than 2000 ms have
        /// passed since the last send.
        /// </summary>
        public void Work()
        {
            // проверка на наличие долго отправляющегося сообщения
            if (DateTime.UtcNow.Subtract(_startSending).TotalMilliseconds > _timeOutPeriod)
            {
                // The message is dropped under the lock, but SendFailure is raised only after the
                // lock is released.
                var timedOut = false;
                lock (_sendingMessageSync)
                {
                    if (_sendingMessage != null && _sendingMessage.WaitForConfirm)
                    {
                        _sendingMessage = null;
                        timedOut = true;
                    }
                }
                if (timedOut)
                    OnSendFailure();
            }

            // проверка состояния соединения
            if (CheckConnectionState())
            {
                // проверка на необходимость повторной отправки пакета
                var waitForConfirm = false;
                lock (_sendingMessageSync)
                {
                    // Any message counts here, but ProcessSend still sends only while that message
                    // waits for confirmation.
                    waitForConfirm = (_sendingMessage != null);
                }
                if (waitForConfirm && (DateTime.UtcNow.Subtract(_lastSendTime).TotalMilliseconds > _confirmTimeWait))
                {
                    ProcessSend();
                }
            }
        }
        
        private void SendPingPacket()
        {
            NotifyThanStateChanged("Pinging", "Отправка пинг-пакета.", Importance.Low);
            // With a password, the ping carries the crypto identity, which the peer checks in
            // IsEqualIdentity before it answers.
            if (_crypto == null)
                SendData(new PingPacket().getPacket());
            else SendData((new PingPacket(_crypto.GetIdentity())).getPacket());
        }

        /// <summary>
        /// Pings at most once per _offlinePingPeriod (20 s by default). Because _lastPingedTime
        /// starts at MinValue, the first call pings at once.
        /// </summary>
        public void TryConnect()
        {
            if (DateTime.UtcNow.Subtract(_lastPingedTime).TotalMilliseconds > _offlinePingPeriod)
            {
                SendPingPacket();
                _lastPingedTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Counts the raw datagram length as received, then lets BasePacket.ActionOnPacket parse
        /// the buffer and call the matching On*Packet method on this channel.
        /// </summary>
        public void ProcessInputBuffer(byte[] buffer, int length)
        {
            IncReceivedBytes(length);
            Waypoint.Mark("PacketTransportChannel_ProcessInputBuffer", this);
            BasePacket.ActionOnPacket(buffer, this);
        }
        
        /// <summary>
        /// Feeds one data packet into ReceivingMessage. A packet with current equal to 1 starts the
        /// timing and the log count for a new message. If the receiver asks for it, a ConfirmPacket
        /// is sent with the received indexes and the notificator value returned by AddPacket. Once
        /// the message is full, Patch unwraps and delivers it.
        /// </summary>
        private void ProcessDataPacket(byte[] buffer, int total, int current, int id)
        {
            Waypoint.Mark("PacketTransportChannel_ProcessDataPacket", this);

            if (current == 1)
            {
                _receiveStart = DateTime.UtcNow;
                _currentReceivingOperation = 0;

                Waypoint.Mark("PacketTransportChannel_FirstPacket", this);
                _log.DebugFormat("Начался прием пакета {0}", id);
            }
            else if (_currentReceivingOperation % LogEvery == 0)
            {
                // Integer percentage: packet 500 of 2000 logs 25.
                int percent = current*100/total;

                _log.DebugFormat("Прием пакета {0}, принято {1:0.0}%, операция №{2}", id, percent, _currentReceivingOperation);
            }

            _currentReceivingOperation++;

            var notificator = _receivingMessage.AddPacket(buffer, total, current, id);
            if (_receivingMessage.NeedSendConfirm)
            {
                Waypoint.Mark("PacketTransportChannel_NeedSendConfirm", this);
                SendData(new ConfirmPacket(_receivingMessage.Confirms, notificator, id).getPacket());
            }
            if (_receivingMessage.Full)
            {
                Waypoint.Mark("PacketTransportChannel_Full", this);

                // Patch returns the length of the delivered payload, or 0 when nothing was
                // delivered. The value is used only for this size and speed log.
                double lenKbytes = Patch() / 1024d;
                var elapsed = (DateTime.UtcNow - _receiveStart);
                double elapsedSec = elapsed.TotalSeconds;

                _log.DebugFormat("Прием сообщения {0} окончен, размер {1:0.000} Кб, время получения {2:0.000} с, средняя скорость {3:0.000} Кб/c, количество повторно пришедших пакетов {4}", id, lenKbytes, elapsedSec, lenKbytes / elapsedSec, _receivingMessage.RetryPackets);
            }
        }

        /// <summary>
        /// With defaults, after 3000 ms without incoming packets, a ping goes out whenever more
        /// than 2000 ms have passed since the last one. Each call to OnPing resets the count. Once
        /// 5 pings are unanswered, the next due check sets Offline and raises the disconnect
        /// events. How fast this happens depends on how often Work runs.
        /// </summary>
        private void ControlPing()
        {
            if (DateTime.UtcNow.Subtract(_lastIncomingTime).TotalMilliseconds > _onlineSilenceTime) // долго молчим
            {
                if (DateTime.UtcNow.Subtract(_lastPingedTime).TotalMilliseconds > _onlinePingPeriod) // период пинга уже давно истёк
                {
                    if (_maxTryPingCnt <= _tryPingCnt)   // если пропинговали уже максимальное число раз и не отхватили ответа
                    {
                        _connectionState = EConnectionState.Offline;
                        OnDisconnect();
                    }
                    else // надо пропинговать
                    {
                        SendPingPacket();
                        _lastPingedTime = DateTime.UtcNow;
                        _tryPingCnt ++;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action for the current state and then reports whether the channel is Connected,
        /// so a state change made during this call already counts.
        /// </summary>
        private bool CheckConnectionState()
        {
            switch (_connectionState)
            {
                case EConnectionState.Offline:
                    TryConnect();
                    break;
                case EConnectionState.Enabled:
                    if (_lazy)
                        ControlPing();
                    else TryCreateRemoteChannel();
                    break;
                case EConnectionState.Connected:
                    ControlPing();
                    break;
            }

            return _connectionState == EConnectionState.Connected;
        }

        public IPEndPoint GetEndPoint() { return _IPEndPoint; }

        /// <summary>
        /// Each key is turned into the property name O_ plus the key. Keys without a matching
        /// property are ignored. Values are converted with Convert.ChangeType, so a non-numeric
        /// string for an int option throws FormatException and stops the remaining keys.
        /// </summary>
        public void ApplyOptions(Dictionary<string, string> opt)
        {
            var type = GetType();
            foreach (var key in opt.Keys)
            {
                var value = opt[key];
                var prop = type.GetProperty("O_" + key);
                if (prop != null)
                {
                    var propType = prop.PropertyType;
                    prop.SetValue(this, Convert.ChangeType(value, propType), null);
                    NotifyThanStateChanged("ApplyOption", String.Format("Значение свойства {0} изменено на {1}.", key, value), Importance.Low);
                }
            }
        }

        /// <summary>
        /// Builds a string such as MTU="1024";WindowSize="1"; from every public property whose name
        /// starts with O_, except O_Lazy. The order follows what reflection returns.
        /// OnCreateChannelPacket on the peer parses this format.
        /// </summary>
        public string GetOptions()
        {
            var props = GetType().GetProperties();
            var sb = new StringBuilder();
            foreach (var prop in props)
            {

                if (prop.Name.Substring(0, 2) == "O_" && prop.Name != "O_Lazy")
                {
                    sb.Append(prop.Name.Substring(2));
                    sb.Append("=\"");
                    sb.Append(prop.GetValue(this, null));
                    sb.Append("\";");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// A null identity and an empty one are treated alike. Two missing identities match, only
        /// one missing fails, and two present identities must agree in length and in every byte.
        /// </summary>
        private bool IsEqualIdentity(byte[] arr)
        {
            var arrIsNull = (arr == null || arr.Length == 0);
            var cryptoIsNull = (_crypto == null);

            if (cryptoIsNull && arrIsNull)
                return true;

            if (cryptoIsNull || arrIsNull)
                return false;

            var ident = _crypto.GetIdentity();
            if (ident.Length != arr.Length)
                return false;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] != ident[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Refreshes the silence timer that ControlPing uses. Packets that arrive while Offline do
        /// not update it.
        /// </summary>
        public void OnBasePacket()
        {
            if (State != EConnectionState.Offline)
                _lastIncomingTime = DateTime.UtcNow;
        }

        /// <summary>
        /// A ping with a matching identity is answered and marks the channel Connected. A mismatch
        /// demotes Enabled to Offline and leaves other states as they are.
        /// </summary>
        public void OnPingPacket(byte[] arr)
        {            
            NotifyThanStateChanged("Pinged", "Получен пинг-пакет.", Importance.Low);
            if (IsEqualIdentity(arr))
            {                
                SendData((new PingResponsePacket()).getPacket());
                OnPing();
            }
            else {
                if (_connectionState == EConnectionState.Enabled)
                    _connectionState = EConnectionState.Offline;
                NotifyThanStateChanged("IncorrectPassword", "Невозможно установить соединение, т.к. пароли не совпадают.", Importance.High);
            }
        }

        /// <summary>
        /// Any ping traffic counts as proof of life and clears the unanswered-ping count. The
        /// Connect events are raised only when the state actually changes.
        /// </summary>
        private void OnPing()
        {
            _tryPingCnt = 0;
            if (_connectionState != EConnectionState.Connected)
            {
                _connectionState = EConnectionState.Connected;
                OnConnect();
            }
        }

        public void OnPingResponsePacket()
        {
            NotifyThanStateChanged("ResponsePing", "Получен ответ на пинг-пакет.", Importance.Low);
            OnPingResponse();
        }

        private void OnPingResponse()
        {
            OnPing();
        }

        public void OnServicePacket(byte[] data) {  }
        
        /// <summary>
        /// Commands skip reassembly, confirmation and the received queue; they are passed straight
        /// to the handlers.
        /// </summary>
        public void OnCommandPacket(byte[] data)
        {
            if (IncomingCommand != null) 
                IncomingCommand(this, data);
        }

        public void OnUnknownPacket(byte[] data) {  }

        /// <summary>
        /// The channel goes Offline, and an unfinished outgoing message is reset instead of
        /// dropped. Work does not resend while the channel is not Connected.
        /// </summary>
        public void OnCloseConnectionPacket()
        {
            NotifyThanStateChanged("Pinged", "Получен пакет о закрытии соединения.", Importance.Medium);
            Waypoint.Mark("PacketTransportChannel_OnCloseConnectionPacket", this);
            _connectionState = EConnectionState.Offline;
            OnDisconnect();
            lock (_sendingMessageSync)
            {
                if (_sendingMessage != null && _sendingMessage.WaitForConfirm)
                {
                    _sendingMessage.Reset();
                    Waypoint.Mark("PacketTransportChannel_sendingMessage.Reset", this);
                }
            }
        }

        /// <summary>
        /// Data packets are ignored while Offline and while the owner transport reports EchoState.
        /// </summary>
        public void OnDataPacket(byte[] data, int total, int current, int id)
        {
            Waypoint.Mark("PacketTransportChannel_OnDataPacket", this);
            if (State == EConnectionState.Offline)
                return;
            if (_owner.EchoState)
                return;
            Waypoint.Mark("PacketTransportChannel_ProcessDataPacket", this);
            ProcessDataPacket(data, total, current, id);
        }

        /// <summary>
        /// Each received index is confirmed on the outgoing message. needPending collects whether
        /// any confirm calls for more sending. When nothing is left to confirm, success is reported
        /// after the lock is released; otherwise, when needPending is set, the next window goes out
        /// at once instead of waiting for Work.
        /// </summary>
        public void OnConfirmPacket(int[] currentReceivedPackets, int totalReceivePackets, int id)
        {
            if (State == EConnectionState.Offline)
                return;
            
            if (_owner.EchoState)
                return;

            var finished = false;
            var needPending = false;
            lock (_sendingMessageSync)
            {
                // A confirm that arrives when no message is in flight is ignored.
                if (_sendingMessage == null)
                    return;

                foreach (var idx in currentReceivedPackets)
                    needPending |= _sendingMessage.ConfirmPacket(idx, totalReceivePackets, id);

                finished = !_sendingMessage.WaitForConfirm;

                if (finished)
                {
                    double lenKbytes = _sendingMessage.Data.Length/1024d;
                    var elapsed = (DateTime.UtcNow - _sendStart);
                    double elapsedSec = elapsed.TotalSeconds;

                    _log.DebugFormat("Отправка сообщения {0} окончена, размер {1:0.000} Кб, время получения {2:0.000} с, средняя скорость {3:0.000} Кб/c, количество повторно отправленных пакетов {4}, количество повторно принятых подтверждений {5}",
                                     _sendingMessage.CurrentId, lenKbytes, elapsedSec, lenKbytes/elapsedSec, _sendingMessage.RetrySendedCount, _sendingMessage.RetryConfirmCount);
                }
            }

            if (finished)
            {
                OnSendSuccessfull();
            }
            else if (needPending)
                ProcessSend();
        }

        /// <summary>
        /// SendCompleted always has at least its empty initial handler, so it is invoked without a
        /// null check. It receives the meta object given to Send.
        /// </summary>
        private void OnSendSuccessfull()
        {
            NotifyThanStateChanged("SendSuccesfull", "Данные успешно отправлены.", Importance.Medium);
            Interlocked.Increment(ref _qtySent);
            SendCompleted(this, new SendCompleteArgs(true, _sendMeta));
            if (SendSuccessfull != null) SendSuccessfull(this);
        }

        private void OnSendFailure()
        {
            NotifyThanStateChanged("SendFailure", "Не удалось отправить данные.", Importance.Medium);
            SendCompleted(this, new SendCompleteArgs(false, _sendMeta));
            if (SendFailure != null) SendFailure(this);
        }

        public void OnRepeatPacket(int idx) { }

        /// <summary>
        /// The peer replied but has no channel for this endpoint, so the state becomes Enabled.
        /// Resetting _lastPingedTime lets the next Work act in that state at once. The count is
        /// reset even when the state does not change.
        /// </summary>
        public void OnNoConnectionPacket()
        {
            _tryPingCnt = 0;
            NotifyThanStateChanged("NoConnPacket", "Получена информация об отсутствие соединения на удалённом сервере.", Importance.Low);
            if (_connectionState != EConnectionState.Enabled)
            {
                _lastPingedTime = DateTime.MinValue;
                _connectionState = EConnectionState.Enabled;
                OnEnabled();
            }
        }

        /// <summary>
        /// The config is the UTF-8 options string from the peer's GetOptions. Str2Dict parses it
        /// into dictionaries, which are applied in turn.
        /// </summary>
        public void OnCreateChannelPacket(byte[] config)
        {
            var options = Str2Dict.str2Dict(Encoding.UTF8.GetString(config));
            foreach (var option in options)
                ApplyOptions(option);
        }
        #region operations

        public bool WaitForConfirm
        {
            get
            {
                lock (_sendingMessageSync)
                {
                    return _sendingMessage != null && _sendingMessage.WaitForConfirm;
                }
            }
        }

        /// <summary>
        /// A null lease makes a remoted instance live until its application domain is unloaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion


        #region IQ<byte[]>

        /// <summary>
        /// Returns received messages in the order Patch queued them. Queue&lt;T&gt;.Dequeue throws
        /// InvalidOperationException when the queue is empty, so check Count or EmptyReceive first.
        /// </summary>
        public byte[] Dequeue()
        {
            lock (_qLocker)
                return _q.Dequeue();
        }

        /// <summary>
        /// Enqueue means send: the payload goes to Send with obj as its meta and never enters the
        /// received queue.
        /// </summary>
        public void Enqueue(byte[] t, object obj)
        {
            Send(t, obj);
        }

        public int Count
        {
            get
            {
                lock (_qLocker)
                    return _q.Count;
            }
        }

        #endregion IQ<byte[]>
        #region IChannel

        /// <summary>
        /// The same rule that Send uses to refuse a new message.
        /// </summary>
        public bool CanSend
        {
            get
            {
                lock (_sendingMessageSync)
                {
                    return _sendingMessage == null || !_sendingMessage.WaitForConfirm;
                }
            }
        }

        public bool EmptyReceive
        {
            get
            {
                lock (_qLocker)
                    return _q.Count == 0;
            }
        }

        public event EventHandler AfterConnect;

        public event EventHandler AfterDisconnect;

        public IPEndPoint RemoteEndPoint
        {
            get { return _IPEndPoint; }
        }

        public bool Connected
        {
            get { return _connectionState == EConnectionState.Connected; }
        }

        public double SendedBytes { get { return TotalBytesSended; } }

        public double ReceivedBytes { get { return TotalBytesReceived; } }
        #endregion IChannel
        #region ITransportStatistic

        public long TotalBytesReceived { get { return _receivedTotalBytes; } }

        public long TotalBytesSended { get { return _sentTotalBytes; } }

        public long TemporaryBytesReceived { get { return _receivedPerMomentBytes; } }

        public long TemporaryBytesSended { get { return _sentPerMomentBytes; } }

        /// <summary>
        /// Clears the per-moment counters and records the time of the reset.
        /// </summary>
        public void NullingTemporaryValues()
        {
            _sentPerMomentBytes = 0;
            _receivedPerMomentBytes = 0;
            _lastNullingTemporaryVars = DateTime.UtcNow;
        }

        #endregion ITransportStatistic
        #region IStatistic

        public bool IsAutomatic { get { return _phantom; } }

        public void MakeStatic() { _phantom = false; }

        public DateTime LastTimeNulling { get { return _lastNullingTemporaryVars; } }

        public EConnectionState GetConnectionState()
        {
            return State;
        }

        public double? GetPercentDownloadedInLastPacket()
        {
            if (_receivingMessage != null)
                return _receivingMessage.getPercentDownloaded();
            else return null;
        }

        public double? GetPercentUploadedInLastPacket()
        {
            lock (_sendingMessageSync)
            {
                if (_sendingMessage != null)
                    return _sendingMessage.getPercentUploaded();
                else return null;
            }
        }

        public string GetAlias() { return _alias; }
        public long GetCountSendedMesseges() { return Interlocked.Read(ref _qtySent); }
        public long GetCountReceivedMessages() { return Interlocked.Read(ref _qtyReceived); }

        private void IncSentBytes(long count)
        {
            _sentTotalBytes += count;
            _sentPerMomentBytes += count;
        }

        private void IncReceivedBytes(long count)
        {
            _receivedTotalBytes += count;
            _receivedPerMomentBytes += count;
        }

        public ITransportChannel GetChannel()
        {
            return this;
        }

        /// <summary>
        /// Strips the type byte from the reassembled message: 1 means encrypted, 2 means plain, and
        /// any other value leaves the rest unchanged. Example: a 101-byte buffer starting with 2
        /// yields a 100-byte message, which is queued, raised through IncomingMessage and reported
        /// as 100. An encrypted message without a password, or one that decodes to null, yields 0
        /// and is not delivered.
        /// </summary>
        private int Patch()
        {
            NotifyThanStateChanged("RecvMsg", "Получено сообщение. Предстоит расшифровка.", Importance.Low);
            var buffer = _receivingMessage.Patch;
            if (buffer == null || buffer.Length < 1)
                return 0;
            var type = buffer[0];
            var msg = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, msg, 0, buffer.Length - 1);

            switch (type)
            {
                case 1: // Encrypted
                    if (_crypto == null)
                        return 0;
                    msg = _crypto.Decode(msg);
                    break;
                case 2: // Plain
                    break;
            }

            if (msg != null && IncomingMessage != null)
            {
                NotifyThanStateChanged("IncomingMessage", "Данные извлечены.", Importance.Medium);
                Interlocked.Increment(ref _qtyReceived);

                // The message is queued before the event is raised, so handlers can already
                // Dequeue it.
                lock (_qLocker)
                {
                    _q.Enqueue(msg);
                }

                IncomingMessage(this, msg);
            }
            
            if (msg == null)
                return 0;

            return msg.Length;
        }

        /// <summary>
        /// Raises Disconnect before AfterDisconnect. The callers set the Offline state first.
        /// </summary>
        private void OnDisconnect()
        {
            Waypoint.Mark("PacketTransportChannel_OnDisconnect", this);

            NotifyThanStateChanged("Disconnect", "Связь потеряна.", Importance.Medium);
            if (Disconnect != null)
                Disconnect(this);

            if (AfterDisconnect != null)
                AfterDisconnect(this, new EventArgs());
        }

        private void OnEnabled()
        {
            NotifyThanStateChanged("Enabled", "Найден удалённый сервер без соответствующего соединения.", Importance.Medium);
            
            if (Enabled != null)
                Enabled(this);
        }

        private void OnConnect()
        {
            NotifyThanStateChanged("Connected", "Соединение установлено.", Importance.Medium);
            
            if (Connect != null)
                Connect(this);

            if (AfterConnect != null)
                AfterConnect(this, new EventArgs());
        }
        #endregion ITransportStatistic

        #region static

        /// <summary>
        /// BeforeClose sends a close packet if needed and marks the channel Offline; then the owner
        /// removes the connection.
        /// </summary>
        public void Close()
        {
            NotifyThanStateChanged("Close", "Канал принудительно закрывается.", Importance.Low);
            BeforeClose();
            _owner.CloseConnection(this);
        }

        public string Protocol { get { return O_Transport; } }

        public void Dispose()
        {
            Close();
        }
        #endregion static

        private const int LogEvery = 1000;
        private int _currentReceivingOperation = 0;
        private DateTime _receiveStart;

        private int _currentSendingOperation = 0;
        private DateTime _sendStart;
        private object _sendMeta;

        /// <summary>
        /// Throws ArgumentNullException when sender or owner is null. A null endPoint fails when
        /// its Address is read. Each remote endpoint gets its own logger, named after it.
        /// </summary>
        public PacketTransportChannel(
            IPEndPoint endPoint, 
            global::PacketTransport.Messengers.ITransportMessenger sender, 
            PacketTransport owner,
            string transportName,
            bool isPhantom)
        {
            if (sender == null || owner == null)
                throw new ArgumentNullException();

            _transportName = transportName;
            _IPEndPoint = new IPEndPoint(endPoint.Address, endPoint.Port);
            _sender = sender;
            _owner = owner;
            _phantom = isPhantom;

            _lastIncomingTime = DateTime.MinValue;

            _log = LogManager.GetLogger("udp_" + endPoint);
        }

        #region IChannel Members


        public event EventHandler<SendCompleteArgs> SendCompleted = delegate { };

        /// <summary>
        /// Example without a password: a 10-byte payload becomes 11 bytes, with 2 in front, and
        /// SendingMessage splits it by _MTU. With a password, the encoded bytes get 1 in front.
        /// While an earlier message still waits for confirmation, the call only logs and returns,
        /// and no SendCompleted is raised.
        /// </summary>
        public void Send(byte[] data, object meta)
        {
            lock (_sendingMessageSync)
            {
                if (_sendingMessage != null && _sendingMessage.WaitForConfirm)
                {
                    _log.DebugFormat("Не удалось отправить новое сообщение, т.к. предыдущие сообщение не было доставлено");
                    NotifyThanStateChanged("PrevNotSended", "Не удалось отправить новое сообщение, т.к. предыдущие " +
                                           "сообщение не было доставлено", Importance.Medium);
                    return;
                }

                _sendMeta = meta;
                byte[] wholePacket;
                if (_crypto != null)
                {
                    data = _crypto.Encode(data);
                    wholePacket = new byte[data.Length + 1];
                    Array.Copy(data, 0, wholePacket, 1, data.Length);
                    wholePacket[0] = 1;
                }
                else
                {
                    wholePacket = new byte[data.Length + 1];
                    Array.Copy(data, 0, wholePacket, 1, data.Length);
                    wholePacket[0] = 2;
                }
                _sendingMessage = new SendingMessage(wholePacket, _MTU);
                _currentSendingOperation = 0;
                _sendStart = DateTime.UtcNow;
            }
            // MinValue makes the next Work send the first window at once; HaveWork tells the owner
            // that there is work.
            _lastSendTime = DateTime.MinValue;
            _owner.HaveWork();
            _startSending = DateTime.UtcNow;
        }

        /// <summary>
        /// Sends nothing while the messenger is inactive, and counts bytes only for buffers
        /// actually sent.
        /// </summary>
        private void SendData(byte[] buffer)
        {
            if (_sender.Active)
            {
                _sender.SendTo(GetEndPoint(), buffer);
                IncSentBytes(buffer.Length);
            }
        }

        #region IConnection

        /// <summary>
        /// A command is a single packet. This class neither confirms nor resends it.
        /// </summary>
        public void SendCommand(byte[] data)
        {
            SendData(new UdpTransport.PacketTransport.Packets.CommandPacket(data).getPacket());
        }
        #endregion IConnection
        private readonly object _qLocker = new object();
        private readonly Queue<byte[]> _q = new Queue<byte[]>(); 

        /// <summary>
        /// Starts with an empty handler. Patch queues and counts a message only while this event is
        /// not null.
        /// </summary>
        [field: NonSerialized]
        public event IncomingData IncomingMessage = new IncomingData((a, e) => { });

        /// <summary>
        /// Sends a close packet only when the channel is not already Offline, so repeated closes
        /// send it at most once.
        /// </summary>
        internal void BeforeClose()
        {

            if (_connectionState != EConnectionState.Offline)
                SendData (new CloseConnectionPacket().getPacket());
            _connectionState = EConnectionState.Offline;
        }
        #endregion IChannel
    }

    /// <summary>
    /// Couples a transport messenger with the received-packet queue and wait handle that it fills.
    /// The constructor gives the messenger the queue. The HaveWork setter keeps the wait handle
    /// here and on the messenger in step.
    /// </summary>
    class PacketTransportMessenger : IDisposable
    {
        private ManualResetEvent _haveReceived;
        private readonly global::PacketTransport.Messengers.ITransportMessenger _messenger;
        private Queue<ReceivedPacket> _receivedPacketsQueue = new Queue<ReceivedPacket>();
        public readonly object MessageQueueLocker = new object();

        public PacketTransportMessenger(global::PacketTransport.Messengers.ITransportMessenger messenger)
        {
            _messenger = messenger;
            _messenger.HaveRecievedMessage = _haveReceived;
            _messenger.MessageQueue = _receivedPacketsQueue;
        }

        public Queue<ReceivedPacket> MessageQueue { get { return _receivedPacketsQueue; } }

        public global::PacketTransport.Messengers.ITransportMessenger Messenger { get { return _messenger; } }

        public ManualResetEvent Received { get { return _haveReceived; } }

        /// <summary>
        /// Lets the messenger do its work only while it is active.
        /// </summary>
        public void Work()
        {
            if (_messenger.Active)
            {
                _messenger.Work();
            }
        }

        public ManualResetEvent HaveWork  
        {
            set {
                _haveReceived = value;
                _messenger.HaveRecievedMessage = value;
            }
        }

        /// <summary>
        /// StartMessenger, StopMessenger and Dispose only switch the messenger's Active flag.
        /// Dispose leaves it inactive, the same as StopMessenger.
        /// </summary>
        public void StartMessenger()
        {
            _messenger.Active = true;
        }

        public void StopMessenger()
        {
            _messenger.Active = false;
        }

        public void Dispose()
        {
            _messenger.Active = false;
        }

        public LinkedList<UdpTransport.Statistic.IMessengerStatistic> GetMessengersStatistic()
        {
            return new LinkedList<IMessengerStatistic>();
        }
    }
}
