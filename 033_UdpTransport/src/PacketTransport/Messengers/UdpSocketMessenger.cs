using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using UdpTransport.PacketTransport;
using UdpTransport.PacketTransport.Packets;

namespace PacketTransport.Messengers
{
    /// <summary>
    /// UDP-сокет транспорта. Active = true открывает сокет на порту, false закрывает его.
    /// Work выбирает пришедшие датаграммы: с известных адресов и пакеты создания канала кладёт в
    /// очередь, на прочие пакеты с неизвестных адресов отвечает пакетом "нет соединения".
    /// </summary>
    public class UdpSocketMessenger : ITransportMessenger
    {
        private const int MaxDatagram = 65536;

        private readonly int _port;
        private readonly HashSet<IPEndPoint> _endPoints = new HashSet<IPEndPoint>();
        private readonly byte[] _buffer = new byte[MaxDatagram];
        private readonly ILog _log;
        private Socket _socket;
        private Queue<ReceivedPacket> _queue;
        private ManualResetEvent _haveReceived;

        public UdpSocketMessenger(int port)
        {
            _port = port;
            Alias = "udp:" + port;
            _log = LogManager.GetLogger(Alias);
        }

        public string Alias { get; private set; }

        public bool Active
        {
            get { return _socket != null; }
            set
            {
                if (value && _socket == null)
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Bind(new IPEndPoint(IPAddress.Any, _port));
                    _socket = socket;
                }
                else if (!value && _socket != null)
                {
                    _socket.Close();
                    _socket = null;
                }
            }
        }

        public Queue<ReceivedPacket> MessageQueue { set { _queue = value; } }

        public ManualResetEvent HaveRecievedMessage { set { _haveReceived = value; } }

        public void SendTo(IPEndPoint endPoint, byte[] buffer)
        {
            var socket = _socket;
            if (socket == null) return;
            try
            {
                socket.SendTo(buffer, endPoint);
            }
            catch (Exception e)
            {
                _log.Debug("ошибка отправки на " + endPoint, e);
            }
        }

        public void Work()
        {
            var socket = _socket;
            if (socket == null || _queue == null) return;
            var received = false;
            try
            {
                while (socket.Available > 0)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var length = socket.ReceiveFrom(_buffer, ref from);
                    var data = new byte[length];
                    Array.Copy(_buffer, data, length);
                    var endPoint = (IPEndPoint)from;

                    bool known;
                    lock (_endPoints)
                        known = _endPoints.Contains(endPoint);
                    if (known || BasePacket.GetConfigInCreateChannelPacket(data) != null)
                    {
                        _queue.Enqueue(new ReceivedPacket(data, endPoint, !known));
                        received = true;
                    }
                    else if (!BasePacket.IsNoConnectionPacket(data))
                        SendTo(endPoint, new NoConnectionPacket().getPacket());
                }
            }
            catch (Exception e)
            {
                _log.Debug("ошибка приёма", e);
            }
            if (received && _haveReceived != null)
                _haveReceived.Set();
        }

        public bool SubscribeEndPoint(IPEndPoint endPoint)
        {
            lock (_endPoints)
                return _endPoints.Add(endPoint);
        }

        public bool DeSubscribeEndPoint(IPEndPoint endPoint)
        {
            lock (_endPoints)
                return _endPoints.Remove(endPoint);
        }
    }
}
