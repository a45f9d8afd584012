/*
 * Listens on one port for TCP clients and keeps a table of channels keyed by remote endpoint. The
 * table is filled both by accepted connections and by outgoing channels added through AddChannel.
 * Start launches two background threads. One blocks in accept, registers each new channel and
 * raises NewChannelCreated. The other calls DoWork on every channel every ten seconds. A lock on
 * the table guards all access to it. Stop ends the listener and both loops, while Dispose also
 * disposes and drops every channel.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common.Interfaces;
using log4net;

#endregion

namespace Messaging.TCP
{
    public sealed class TcpServer : IServer
    {
        #region access

        public IChannel this[IPEndPoint point]
        {
            // The dictionary indexer throws KeyNotFoundException when no channel is stored for the
            // endpoint.
            get { lock (_ip2Channel) return _ip2Channel[point]; }
        }

        public IChannel AddChannel(IPEndPoint to)
        {
            var ch = new TcpChannel(this, to);
            // An existing entry for the same endpoint is replaced here without being disposed.
            lock (_ip2Channel) _ip2Channel[to] = ch;
            return ch;
        }

        public void RemoveChannel(IPEndPoint to)
        {
            lock (_ip2Channel) _ip2Channel.Remove(to);
        }

        #endregion

        #region fields

        private readonly TcpListener _server;
        private readonly ILog _log;

        /// <summary>
        /// The flag is volatile so that both worker loops see Stop's false without taking a lock.
        /// </summary>
        private volatile bool _working;

        private readonly IDictionary<IPEndPoint, TcpChannel> _ip2Channel = new Dictionary<IPEndPoint, TcpChannel>();
        private Thread _worker;

        #endregion

        /// <summary>
        /// The empty default handler lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<NewChannelArgs> NewChannelCreated = (a, b) => { };


        /// <summary>
        /// Создать TCP-сервер: слушающий и инициирующий соединения
        /// </summary>
        /// <param name="listenPort">Слушающий порт (ждём подключений по нему)</param>
        public TcpServer(int listenPort)
        {
            // The logger is named after the port; for example, 5000 gives "5000".
            _log = LogManager.GetLogger(listenPort + "");
            _server = new TcpListener(IPAddress.Any, listenPort);
        }

        #region work

        private void Work()
        {
            while (_working)
            {
                _log.Debug("ожидание подключений");
                try
                {
                    // This call blocks until a client connects. After Stop, the listener makes it
                    // throw, and the catch below handles that.
                    var cl = _server.AcceptTcpClient();
                    var pt = ((IPEndPoint)cl.Client.RemoteEndPoint);
                    _log.InfoFormat("подключен: {0}", pt);
                    var ch = new TcpChannel(this, cl);
                    // A new connection from an endpoint already in the table overwrites the
                    // earlier entry.
                    lock (_ip2Channel) _ip2Channel[pt] = ch;
                    NewChannelCreated(this, new NewChannelArgs(ch, null));
                }
                catch (Exception e)
                {
                    _log.Error("ошибка при попытке принять подключение", e);
                    // The one-second pause keeps a persistent error from spinning the loop. After
                    // Stop, _working is false, so continue leaves the loop.
                    Thread.Sleep(1000);
                    continue;
                }
            }
        }

        #endregion

        public void Start()
        {
            _working = true;
            _server.Start();
            // Both threads are background threads, so they do not keep the process alive.
            _worker = new Thread(Work) { IsBackground = true, Name = "TcpServerWork" };
            _serviceWorker = new Thread(ServiceWork) { IsBackground = true, Name = "TcpServerServiceWork" };
            _worker.Start();
            _serviceWorker.Start();
        }

        private void ServiceWork()
        {
            while (_working)
            {
                _log.Debug("проверка каналов");
                try
                {
                    List<TcpChannel> channels;
                    // The snapshot is taken under the lock so that DoWork runs without holding it,
                    // and channels can be added or removed meanwhile.
                    lock (_ip2Channel) channels = new List<TcpChannel>(_ip2Channel.Values);
                    foreach (var ch in channels)
                    {
                        ch.DoWork();
                    }
                }
                catch (Exception e)
                {
                    _log.Error("проблема при проверке каналов", e);
                }
                // The loop sleeps 10000 ms between passes, so after Stop this thread can take up
                // to that long to exit.
                Thread.Sleep(TimeoutCheckSleep);
            }
        }

        private Thread _serviceWorker;
        private const int TimeoutCheckSleep = 10000;

        public void Stop()
        {
            _log.Info("останов");
            _working = false;
            // Stopping the listener unblocks the accept call in Work.
            _server.Stop();
        }

        public void Dispose()
        {
            // Channels are disposed from a copy while the lock is held, and then the table is
            // cleared.
            _server.Stop();

            lock (_ip2Channel)
            {
                foreach (var ch in new List<TcpChannel>(_ip2Channel.Values))
                {
                    ch.Dispose();
                }
                _ip2Channel.Clear();
            }
        }
    }
}
