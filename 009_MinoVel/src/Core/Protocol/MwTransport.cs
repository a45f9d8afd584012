/*
 * Moves NetworkMessage objects between named endpoints over a UDP packet transport, with a
 * GateManager holding one gate per endpoint id. Start creates the packet transport and the gate
 * manager, and until Start succeeds the manager is null, so the other members need Start to be
 * called first. Each activated gate gets a queue plus receive and disconnect handlers, and raises
 * EndPointConnected. Received NetworkMessage objects surface as MessageReceived with the gate's
 * name. Send and ConnectToServer create or replace gates by lowercased id, and JsonConverter turns
 * messages into UTF-8 JSON bytes and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PacketTransport.Transport;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Communication;
using UdpTransport;
using Messaging.Gates;
using System.Net;
using Common.Converters;
using MinoVel.Core.Tools;
using Common.Decorators;
using log4net;
using Common.Interfaces;
using System.Net.Sockets;
using Queues;
using Queues.HybridMQ;
using System.IO;

namespace MinoVel.Core.Protocol
{
    /// <summary>
    /// Транспортный уровень
    /// </summary>
    public sealed class MwTransport : ITransport, IDisposable
    {
        /// <summary>
        /// Менеджер шлюзов
        /// </summary>
        private GateManager _gm;
        /// <summary>
        /// Сетевая подсистема, работает за UDP протоколом.
        /// </summary>
        private PacketTransport.Transport.PacketTransport _pt;
        /// <summary>
        /// Запущен ли транспорт. Нужно для возможности вызывать метод
        /// Start несколько раз.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// The owner and transport names are passed to GateManager and form the queue names
        /// "{owner}-{name}-{gate}".
        /// </summary>
        private readonly string _id;
        private readonly string _name;
        private readonly ILog _logger = LogManager.GetLogger("Transport");
        /// <summary>
        /// When true, new gates get a HybridQueue named per gate; otherwise they get a
        /// ShortMessageQueue sized by QueueCapacity. This choice applies in GmGateActivated and
        /// ConnectToServer, while Send always creates a HybridQueue.
        /// </summary>
        public bool UseFileQueue { get; set; }
        public int QueueCapacity { get; set; }
        /// <summary>
        /// Конструктор класса MwTransport
        /// </summary>
        /// <param name="ownerName">Сервер или клиент</param>
        /// <param name="name">Имя транспорта</param>
        /// <param name="useFileQueue">Использовать файловую очередь</param>
        public MwTransport(string ownerName, string name, bool useFileQueue = true)
        {
            this.UseFileQueue = useFileQueue;

            _id = ownerName;
            _name = name;

            // The default capacity of 3 matters only when UseFileQueue is false.
            QueueCapacity = 3;
        }

        /// <summary>
        /// Запускает сетевую подсистему
        /// </summary>
        /// <param name="port">Сетевой порт</param>
        public void Start(int port)
        {
            try
            {
                // A second call returns at once, so a different port passed later is ignored.
                if (_isStarted)
                    return;

                _pt = new PacketTransport.Transport.PacketTransport(port);
                _gm = new GateManager(new[] { _pt }, _id, new JsonConverter(), new EmptyDecorator(), _name);
                // The activation handler is attached before the packet transport starts, so gates
                // activated as soon as it runs already reach it.
                _gm.GateActivated += GmGateActivated;

                _pt.Start();
                // The started flag and Port are set only after every step succeeded; any exception
                // is logged and swallowed, which leaves the transport unstarted so Start can be
                // called again.
                _isStarted = true;
                Port = port;
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка в Start", ex);
            }
        }

        public void Start()
        {
            Start(GetFreeTcpPort());
        }

        /// <summary>
        /// Binding a listener to port 0 on loopback makes the OS pick a free port, which is read
        /// back before the listener is stopped.
        /// </summary>
        public static int GetFreeTcpPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void GmGateActivated(object sender, GateArgs e)
        {
            // A gate that already carries a queue, such as one added by Send or ConnectToServer,
            // keeps it.
            if (e.Gate.Queue == null)
            {
                //создает файловую очередь для пакетов
                var name = string.Format("{0}-{1}-{2}", _id, _name, e.Gate.Name);
                INativeMessageQueue queue = UseFileQueue ? (INativeMessageQueue)new HybridQueue(name) : new ShortMessageQueue(QueueCapacity);
                e.Gate.Queue = queue;
            }

            // Unsubscribing before subscribing means repeated activation of the same gate still
            // leaves exactly one handler of each kind.
            e.Gate.Received -= Gate_Received;
            e.Gate.Received += Gate_Received;
            e.Gate.Disconnected -= Gate_Disconnected;
            e.Gate.Disconnected += Gate_Disconnected;
            this.RaiseEndPointConnected(e.Gate.Name);
        }

        private void Gate_Disconnected(object sender, EventArgs e)
        {
            IGate gate = sender as IGate;

            if (gate == null)
                return;

            this.RaiseEndPointDisconnected(gate.Name);
        }


        /// <summary>
        /// Входящее сообщение
        /// </summary>
        private void Gate_Received(object sender, ObjectArgs e)
        {
            // то что вообще без NetworkMessage в Object; 
            // думаю такого быть не должно
            if (e.Object == null)
            {
                // A null payload is logged and dropped.
                _logger.DebugFormat("Received empty message");
                return;
            }


            var message = e.Object as NetworkMessage;
            var gate = sender as IGate;

            // получили объект, не являющийся NetworkMessage
            if (message == null)
            {
                _logger.DebugFormat("received not a network message, waiting type=" + typeof(NetworkMessage).Name + ", receieved type=" + e.Object.GetType().Name);
                return;
            }

            // A message is raised only when the sender is a gate, because the gate's name is the
            // endpoint id reported to listeners.
            if (sender == null || gate == null)
                return;

            var endPointName = gate.Name;

            this.RaiseMessageReceived(message, endPointName);            
        }

        public void Send(string serverId, NetworkMessage message)
        {
            if (string.IsNullOrEmpty(serverId) || message == null)
                return;

            try
            {
                // Ids are lowercased so "Srv1" and "srv1" reach the same gate; Connected,
                // Contains, CloseConnection and ConnectToServer do the same.
                var id = serverId.ToLower();
                IGate serv = null;

                if (!_isStarted)
                    return;

                // An unknown id gets a gate with an EmptyChannel and a named HybridQueue; a later
                // ConnectToServer for this id moves that queue into a gate with a real UDP
                // channel.
                if (!_gm.Contains(id))
                {                    
                    IChannel cmdDuplexChannel = new EmptyChannel();
                    var queue = new HybridQueue(string.Format("{0}-{1}-{2}", _id, _name, id));
                    serv = _gm.Add(id, cmdDuplexChannel, queue, false, true);
                    serv.BeforeSend += serv_BeforeSend;
                }
                else
                {
                    serv = _gm[id];
                    if (serv == null)
                        return;
                }
                serv.Send(message);
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка в Send", ex);
            }
        }

        private void serv_BeforeSend(object sender, BeforeSendArgs e)
        {
            // Every send is let through.
            e.Cancel = false;
        }

        public void SendAll(NetworkMessage message)
        {
            if (!_isStarted)
                return;

            // Each element is cast to Gate, so an element of another type throws
            // InvalidCastException.
            foreach (Gate gt in _gm)
            {
                if (gt != null)
                {
                    gt.Send(message);
                }
            }
        }

        public bool IsStarted { get { return _isStarted; } }

        public void ConnectToServer(string serverId, string address, int port)
        {
            // Before Start, or after a failed Start, _gm is null; returning here avoids using it.
            if (string.IsNullOrEmpty(serverId) || !_isStarted)
                return;

            var id = serverId.ToLower();

            IPAddress ipAddress;
            // The address must be a literal IP; a host name fails TryParse and the call does
            // nothing.
            if (!IPAddress.TryParse(address, out ipAddress))
                return;

            INativeMessageQueue existedQueue = null;
            IPEndPoint serverEndPoint = new IPEndPoint(ipAddress, port);            

            // If the existing gate already points at this endpoint, nothing changes. Otherwise its
            // queue is detached before the gate is removed and reused by the replacement gate.
            if (_gm.Contains(id))
            {
                var gate = _gm[id];

                if (gate.Channel is ITransportChannel)
                {
                    var endPoint = (gate.Channel as ITransportChannel).GetEndPoint();
                    if (serverEndPoint.Equals(endPoint))
                        return;                                    
                }
                existedQueue = gate.Queue;
                gate.Queue = null;
                _gm.Remove(gate.Name);
            }

            var queue = existedQueue ?? (UseFileQueue ? (INativeMessageQueue) new HybridQueue(string.Format("{0}-{1}-{2}", _id, _name, id)) : new ShortMessageQueue(QueueCapacity));
            // The UDP channel to the server comes from the packet transport, and the gate is
            // registered under the lowercased id.
            IChannel udpChannel = _pt.AddChannel(serverEndPoint);
            _gm.Add(id, udpChannel, queue, false, true);
        }

        public event EventHandler<TransportMessageReceivedEventArgs> MessageReceived;
        public event EventHandler<EndPointConnectedEventArgs> EndPointConnected;
        public event EventHandler<EndPointConnectedEventArgs> EndPointDisconnected;

        private void RaiseEndPointConnected(string endPointName)
        {
            var handler = EndPointConnected;

            if (handler != null) handler(this, new EndPointConnectedEventArgs(endPointName));
        }

        private void RaiseEndPointDisconnected(string endPointName)
        {
            var handler = EndPointDisconnected;

            if (handler != null) handler(this, new EndPointConnectedEventArgs(endPointName));
        }

        /// <summary>
        /// Returns the largest MessageCount among the gates, not the sum, and skips gates with no
        /// queue or no count. For example, counts 2, 5 and null give 5.
        /// </summary>
        public int GetQueueLength()
        {
            var length = 0;
            foreach (var obj in _gm)
            {
                var gt = obj as Gate;
                if (gt != null && gt.Queue != null)
                {
                    if (gt.Queue.MessageCount != null)
                        length = Math.Max((int)gt.Queue.MessageCount.Value, length);
                }
            }

            return length;
        }

        private void RaiseMessageReceived(NetworkMessage message, string serverId)
        {
            var handler = MessageReceived;

            if (handler != null) handler(this, new TransportMessageReceivedEventArgs(serverId, message));
        }

        public bool Connected(string serverId)
        {
            if (String.IsNullOrEmpty(serverId))
                return false;

            var serverKey = serverId.ToLower();

            if (!_gm.Contains(serverKey))
                return false;

            // A gate can exist without being connected; only its IsActivated flag counts.
            return _gm[serverKey].IsActivated;
        }

        public bool Contains(string serverId)
        {
            if (String.IsNullOrEmpty(serverId))
                return false;

            return _gm.Contains(serverId.ToLower());
        }

        public void Stop()
        {
        }

        public int Port
        {
            get; private set;
        }

        /// <summary>
        /// Закрывает соединение с клиентом
        /// </summary>
        /// <param name="serverId">Идентификатор конечной точки</param>
        public void CloseConnection(string serverId)
        {
            if (String.IsNullOrEmpty(serverId))
                return;

            _gm.Remove(serverId.ToLower());
        }

        public void Dispose()
        {
            // Unhooked first so no gate activation reaches this transport while the manager shuts
            // down. A transport that was never started has neither.
            if (_gm != null)
            {
                _gm.GateActivated -= GmGateActivated;
                _gm.Dispose();
            }
            if (_pt != null)
                _pt.Dispose();
        }
    }

    /// <summary>
    /// Serialize writes any object as UTF-8 JSON. Deserialize always reads the bytes back as a
    /// NetworkMessage, which matches the type Gate_Received expects.
    /// </summary>
    public class JsonConverter : IConverter
    {
        public byte[] Serialize(object obj)
        {
            var jsonString = JsonHelper.SerializeObject(obj);
            return System.Text.Encoding.UTF8.GetBytes(jsonString);
        }

        public object Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var sr = new StreamReader(ms, System.Text.Encoding.UTF8))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<NetworkMessage>(sr.ReadToEnd());
            }
        }
    }
}
