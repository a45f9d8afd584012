/*
 * Carries byte-array messages over one TCP connection as frames: a 32-bit length, a 32-bit marker,
 * then the payload. A channel is either dialled out to an endpoint on a background thread, and
 * redialled through DoWork while it has no stream, or wraps a client that was already accepted (a
 * phantom channel). Once connected, a reader thread pushes received payloads into a locked queue
 * that Dequeue drains. A writer thread polls a single outgoing slot that Enqueue fills and reports
 * each result through SendCompleted. Losing the stream, shown by _stream becoming null, stops both
 * threads.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common.Interfaces;
using Common.Utils;
using log4net;

#endregion

namespace Messaging.TCP
{
    class TcpChannel : IChannel, IQueue<byte[]>, IChannelStat
    {
        #region ctor

        /// <summary>
        /// Outbound channel. The constructor returns before any connection exists, so Connected
        /// stays false until the background attempt succeeds.
        /// </summary>
        internal TcpChannel(TcpServer serv, IPEndPoint pt)
        {
            InitStat();

            _server = serv;
            _pt = pt;
            _log = LogManager.GetLogger(pt + "");
            _phantom = false;
            TryInitialize();
        }

        /// <summary>
        /// Inbound channel for a client the server already accepted. It is marked phantom so DoWork
        /// never redials it, and StartRead fills _pt from the socket.
        /// </summary>
        internal TcpChannel(TcpServer serv, TcpClient cl)
        {
            InitStat();

            _server = serv;
            _log = LogManager.GetLogger("*" + cl.Client.RemoteEndPoint);
            _client = cl;
            _phantom = true;
            StartRead();
        }

        /// <summary>
        /// Seeds both traffic counters at zero before any += update.
        /// </summary>
        private void InitStat()
        {
            _stat["ReceivedBytes"] = 0;
            _stat["SentBytes"] = 0;
        }

        #endregion

        #region fields

        private TcpClient _client;
        private Stream _stream;
        private BinaryReader _br;
        private BinaryWriter _bw;
        private IPEndPoint _pt;

        private readonly bool _phantom;
        private readonly ILog _log;
        private readonly TcpServer _server;

        #endregion

        #region access

        public bool Phantom
        {
            get { return _phantom; }
        }

        #endregion

        #region property

        private Thread _init;

        public event EventHandler AfterConnect;

        #endregion

        #region connecting

        private void TryInitialize()
        {
            var cl = new TcpClient();
            _init = new Thread(TryInitConnect)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
                Name = "TcpChannel",
            };
            _init.Start(cl);
        }

        private void TryInitConnect(object obj)
        {
            _log.Debug("попытка инициализации соединения");

            var cl = ((TcpClient)obj);

            try
            {
                cl.Connect(_pt);
                _log.Info("соединение установлено");
                // _client is set only after Connect succeeds. A failed attempt leaves the channel
                // without a stream, so the next DoWork call retries.
                _client = cl;
                StartRead();

                // AfterConnect has no default handler, unlike AfterDisconnect, hence the null
                // check.
                if (AfterConnect != null) AfterConnect(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // A failure is only logged; no AfterDisconnect or SendCompleted is raised for a
                // connection that never came up.
                _log.Debug("ошибка при подключении", e);
                return;
            }
        }

        private void StartRead()
        {
            _log.Debug("запуск потоков чтения/записи");

            // Turns off Nagle batching so small frames go out without delay.
            _client.NoDelay = true;
            _client.LingerState.Enabled = false;

            _stream = _client.GetStream();
            _br = new BinaryReader(_stream);
            _bw = new BinaryWriter(_stream);
            // Reading the endpoint from the live socket gives inbound channels their _pt, which
            // Dispose uses to deregister from the server.
            _pt = ((IPEndPoint)_client.Client.RemoteEndPoint);

            var t = new Thread(Read) { IsBackground = true, Name = "TcpChanneRead" };
            var t2 = new Thread(Write) { IsBackground = true, Name = "TcpChanneWrite" };

            t.Start();
            t2.Start();
        }

        #endregion

        #region reader/writer

        private void Read()
        {
            try
            {
                while (_stream != null)
                {
                    var len = _br.ReadInt32();
                    var mark = _br.ReadInt32();

                    // A wrong marker means the stream is out of step with the frame layout. The
                    // connection is dropped rather than resynchronised.
                    if (Mark != mark)
                    {
                        _log.WarnFormat("проблемы при чтении данных, {0} {1}", mark,
                                    _client.Available);

                        _client.Client.Shutdown(SocketShutdown.Both);
                        _client.Close();

                        // _stream is cleared and AfterDisconnect raised only if it was still set,
                        // whichever of reader, writer or mismatch finds the loss first.
                        if (_stream != null)
                        {
                            _stream = null;
                            AfterDisconnect(this, new EventArgs());
                        }

                        // Makes CanSend report false for the dead connection.
                        _canWrite = false;
                        break;
                    }

                    var nb = ReadPayload(len);
                    lock (_stat)
                        _stat["ReceivedBytes"] += nb.Length;
                    lock (_q)
                        _q.Enqueue(nb);
                }
            }
            catch (Exception e)
            {
                // Reached when the socket is closed or a read fails, including end of stream
                // inside ReadInt32, and when ReadPayload rejects a negative length.
                _log.Info("ошибка при чтении", e);

                _client.Close();
                _canWrite = false;

                if (_stream != null)
                {
                    _stream = null;
                    AfterDisconnect(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Reads len bytes in pieces of at most ReadChunkSize, so a huge length does not allocate
        /// everything up front. For len 150000 the reads are 65536, 65536 and 18928 bytes. If the
        /// stream ends early, ReadBytes returns an empty array and the shorter data read so far is
        /// returned.
        /// </summary>
        private byte[] ReadPayload(int len)
        {
            if (len < 0) throw new ArgumentOutOfRangeException("len");

            using (var ms = new MemoryStream(Math.Min(len, ReadChunkSize)))
            {
                while (ms.Length < len)
                {
                    var chunk = _br.ReadBytes((int)Math.Min(len - ms.Length, ReadChunkSize));
                    if (chunk.Length == 0) break;
                    ms.Write(chunk, 0, chunk.Length);
                }
                return ms.ToArray();
            }
        }

        private const int ReadChunkSize = 64 * 1024;
        private const double AutoFailPeriod = 1E+100;
        private const int Mark = 0x11111112;

        /// <summary>
        /// Single outgoing slot shared by ProcessData and the writer thread; non-null means a
        /// message is waiting to be written.
        /// </summary>
        private volatile byte[] _bt;

        /// <summary>
        /// Отправка сообщения еще не случилась, но
        /// результат отправки знать нужно (хоть что-то!?!)
        /// </summary>
        private volatile bool _notSend;

        private volatile object _sendMeta;

        /// <summary>
        /// Polls the slot every 100 ms while the stream exists. A filled slot is written as one
        /// frame, counted, cleared and reported as sent.
        /// </summary>
        private void Write()
        {
            var dt = DateTime.UtcNow;

            try
            {
                _canWrite = true;
                while (_stream != null)
                {
                    if (_bt != null)
                    {
                        if (DateTime.UtcNow.Subtract(dt).TotalSeconds > AutoFailPeriod)
                        {
                            Thread.Sleep(200); //подумаем до конца
                            _client.Client.Shutdown(SocketShutdown.Both);
                            Thread.Sleep(200);
                            break;
                        }
                        _bw.Write(_bt.Length);
                        _bw.Write(Mark);
                        _bw.Write(_bt);
                        _bw.Flush();
                        lock (_stat)
                            _stat["SentBytes"] += _bt.Length;
                        _bt = null;

                        // _notSend keeps CanSend false while SendCompleted handlers run. If a
                        // handler throws, the finally still clears it and the exception falls to
                        // the catch below.
                        _notSend = true;
                        _canWrite = true;
                        try { SendCompleted(this, new SendCompleteArgs(true, _sendMeta)); }
                        finally { _notSend = false; }
                        // Skips the sleep, so a message handed in from inside the handler is
                        // written at once.
                        continue;
                    }
                    Thread.Sleep(100);
                }

                // A message still in the slot when the stream is gone becomes an exception, so the
                // catch reports it as failed.
                if (_bt != null) throw new Exception("поток обнулён");
            }
            catch (Exception e)
            {
                _log.Info("ошибка при записи", e);

                if (_stream != null)
                {
                    _stream = null;
                    AfterDisconnect(this, new EventArgs());
                }

                _bt = null;
                _client.Close();
                _canWrite = false;

                SendCompleted(this, new SendCompleteArgs(false, _sendMeta));
            }
        }

        /// <summary>
        /// Refuses at once with a failed SendCompleted when there is no stream or the slot still
        /// holds an earlier message. Otherwise _canWrite stays false until the writer finishes, so
        /// callers checking CanSend wait before the next Enqueue.
        /// </summary>
        private void ProcessData(byte[] data, object obj)
        {
            if (_stream == null || _bt != null)
            {
                _log.Debug("невозможно отправить, отсутствует поток");
                SendCompleted(this, new SendCompleteArgs(false, obj));
                return;
            }

            _canWrite = false;
            _bt = data;
            _sendMeta = obj;
        }

        #endregion

        /// <summary>
        /// Each call made while an outbound channel has no stream starts another connect thread.
        /// </summary>
        internal void DoWork()
        {
            if (!Phantom && _stream == null) TryInitialize();
        }


        #region queue

        private readonly Queue<byte[]> _q =
            new Queue<byte[]>();
        private volatile bool _canWrite = true;

        public event EventHandler<SendCompleteArgs> SendCompleted = (a, b) => { };

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException on an empty queue, so callers check Count
        /// or EmptyReceive first.
        /// </summary>
        public byte[] Dequeue()
        {
            lock (_q) return _q.Dequeue();
        }

        public void Enqueue(byte[] t, object obj)
        {
            ProcessData(t, obj);
        }

        public int Count
        {
            get { lock (_q) return _q.Count; }
        }

        public bool CanSend
        {
            get { return _canWrite && !_notSend; }
        }

        /// <summary>
        /// Deregisters from the server by endpoint, then closes the socket. Clearing _stream ends
        /// both loops, whose error paths then skip AfterDisconnect.
        /// </summary>
        public void Dispose()
        {
            _log.Debug("disposing");

            _server.RemoveChannel(_pt);

            if (_client != null)
            {
                try
                {
                    _client.Client.Shutdown(SocketShutdown.Both);
                    _client.Close();
                }
                catch (Exception e)
                {
                    _log.Error("ошибка при освобождении ресурсов", e);
                }
            }
            _stream = null;
        }

        #endregion

        public bool EmptyReceive
        {
            get { lock (_q) return (_q.Count == 0); }
        }

        public IPEndPoint RemoteEndPoint { get { return _pt; } }

        /// <summary>
        /// Follows _stream, which StartRead sets and which a disconnect or Dispose clears.
        /// </summary>
        public bool Connected
        {
            get
            {
                return _stream != null;
            }
        }

        public double SendedBytes
        {
            get { return _stat["SentBytes"]; }
        }

        public double ReceivedBytes
        {
            get { return _stat["ReceivedBytes"]; }
        }

        /// <summary>
        /// Общая статистика канала
        /// </summary>
        private readonly Stat<double> _stat = new Stat<double>();

        /// <summary>
        /// The empty default handler lets the reader and writer raise this event without a null
        /// check.
        /// </summary>
        public event EventHandler AfterDisconnect = (a, b) => { };

    }
}
