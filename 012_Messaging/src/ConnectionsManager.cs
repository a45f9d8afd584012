/*
 * Owns one TCP server and one UDP packet transport and registers both with a GateManager tied to
 * the server ID. The GateManager converts messages with a DataContractConverter for the given data
 * type. Named channels are added on one of the two transports, each backed by its own HybridQueue,
 * and Send goes through the gate of that name. When the manager activates a gate, the gate's send
 * and receive events are raised again as Sending and Received, tagged with the gate name. Channels
 * are added and Start is called before traffic flows; Dispose stops both transports and releases
 * everything.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Common;
using Common.Converters;
using Common.Interfaces;
using Common.Utils;
using Messaging.Enums;
using Messaging.Gates;
using Messaging.TCP;
using PacketTransport.Messengers;
using PacketTransport.Transport;
using Queues.HybridMQ;

#endregion

namespace Messaging
{
    public class ConnectionsManager : IEnumerable, IDisposable
    {
        private GateManager _gm;
        private TcpServer _tcp;
        private PacketTransport.Transport.PacketTransport _udp;

        public IEnumerable Gates { get { return _gm; } }

        /// <summary>
        /// The empty default handlers let the gate callbacks raise these events without null
        /// checks.
        /// </summary>
        public event EventHandler<ReceivedArgs> Received = (a, b) => { };
        public event EventHandler<SendingArgs> Sending = (a, b) => { };
        public ConnectionsManager(string serverID, int tcpPort, int udpPort, Type dataType)
        {
            _tcp = new TcpServer(tcpPort);
            _udp = new PacketTransport.Transport.PacketTransport(new UdpSocketMessenger(udpPort));

            _gm = new GateManager(new IServer[] { _tcp, _udp }, serverID, new DataContractConverter(dataType));

            _handledGates = new List<string>();
            _gm.GateActivated += (a, b) =>
                                     {
                                         _requestedEndPoint(b);
                                     };
        }

        public bool ChannelExists(string name)
        {
            return _gm.GateNames.Contains(name);
        }

        public void AddChannel(string channelName, ETransportType type, string endPoint)
        {
            // Construct.Convert turns the endpoint string into an IPEndPoint, then the main
            // overload does the work.
            AddChannel(channelName, type, Construct.Convert(endPoint));
        }
        public void AddChannel(string channelName, ETransportType type, IPEndPoint endPoint)
        {
            IChannel ch = null;

            switch (type)
            {
                case ETransportType.Udp:
                    ch = _udp.AddChannel(endPoint);
                    break;
                case ETransportType.Tcp:
                    ch = _tcp.AddChannel(endPoint);
                    break;
            }

            // A transport type other than Udp or Tcp leaves ch null, so the call adds nothing.
            if (ch != null)
                _gm.Add(channelName, ch, new HybridQueue(channelName));
        }

        public void Start()
        {
            // The null checks make Start and Stop do nothing once Dispose has cleared the fields.
            if (_tcp != null) _tcp.Start();

            if (_udp != null) _udp.Start();
        }


        public void Stop()
        {
            if (_tcp != null) _tcp.Stop();
            if (_udp != null) _udp.Stop();
        }

        public void Send(string channelName, object msg)
        {
            this[channelName].Send(msg);
        }

        public IGate this[string name]
        {
            get { return _gm[name]; }
        }

        /// <summary>
        /// Holds the names of gates whose events are already forwarded. A gate that is activated
        /// again is not subscribed twice, so it does not report each message twice.
        /// </summary>
        private List<string> _handledGates;

        public void Dispose()
        {

            if (_gm != null)
            {
                // Transports are stopped before the gate manager is disposed. Nulling each field
                // makes a second Dispose do nothing.
                Stop();
                _gm.Dispose();
                _gm = null;
            }

            if (_tcp != null)
            {
                _tcp.Dispose();
                _tcp = null;
            }

            if (_udp != null)
            {
                _udp.Dispose();
                _udp = null;
            }

        }

        public void RemoveChannel(string channelName)
        {
            // An unknown name is ignored. _gm is null after Dispose, so this must not be called
            // then.
            if (_gm.Contains(channelName))
                _gm.Remove(channelName);
        }

        public IEnumerator GetEnumerator()
        {
            return _gm.GetEnumerator();
        }

        /// <summary>
        /// Runs for every activated gate. It gives the gate a HybridQueue named after it if the
        /// gate has none, then wires the gate's events once.
        /// </summary>
        private void _requestedEndPoint(GateArgs gateArgs)
        {
            if (gateArgs.Gate.Queue == null)
            {
                gateArgs.Gate.Queue = new HybridQueue(gateArgs.Gate.Name);
            }
            if (!_handledGates.Contains(gateArgs.Gate.Name))
            {
                gateArgs.Gate.BeforeSend += (a, evtargs) => { Sending(this, new SendingArgs(evtargs.Object, gateArgs.Gate.Name)); };
                gateArgs.Gate.Received += (a, evtargs) => { Received(this, new ReceivedArgs(evtargs.Object, gateArgs.Gate.Name)); };
                _handledGates.Add(gateArgs.Gate.Name);
            }
        }

    }
}
