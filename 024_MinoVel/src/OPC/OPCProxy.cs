/*
 * Returns the first attribute of type T on a class, inherited ones included, and throws
 * InvalidOperationException rather than returning null when none is set.
 */
namespace MinoVel.OPC
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;

    using MinoVel.Core.Protocol;
    using MinoVel.Infrastructure.Communication;
    using MinoVel.Infrastructure.Common;
    using MinoVel.Infrastructure.Interfaces;
    using MinoVel.OPC.Infrastructure;
    using MinoVel.OPCDA_;

    public class OPCProxy : IDisposable
    {
        private MwTransport _channel;

        private readonly Cache _cache;

        private const string StubId = "SomeStub";

        /// <summary>
        /// Host name, assembly file name, process ID and construction ticks together keep proxies
        /// on one host, or restarts of one process, from sharing an ID.
        /// </summary>
        private readonly string _srvid = Dns.GetHostName() + "_" + Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location) + "_" + Process.GetCurrentProcess().Id + "_" + DateTime.Now.Ticks;

        private ManualResetEvent _evt = new ManualResetEvent(false);

        /// <summary>
        /// Subscribe and Unsubscribe send whatever IncrementRange or DecrementRange return, and
        /// Resubscribe sends the full Items after a reconnect.
        /// </summary>
        readonly ItemCounter<Guid> _subscription = new ItemCounter<Guid>();

        public OPCProxy(Cache cache)
        {
            this._cache = cache;

            // Подключаем соединение с MinoVel
            _channel = new MwTransport(_srvid, "OPCproxy_" + this._srvid);
            // Attached before Start and the GetTree send so that the GetTreeResponse cannot arrive
            // with no handler.
            _channel.MessageReceived += this.pr_MessageReceived;
            _channel.Start();
            _channel.ConnectToServer(StubId, "127.0.0.1", 5505);



            _channel.Send(StubId, new NetworkMessage("GetTree", null));

            _channel.EndPointConnected += this.m_channel_EndPointConnected;

            // WaitOne returns false after 20 seconds without a tree and the result is ignored, so
            // construction still finishes with the cache as it was passed in.
            _evt.WaitOne(
                TimeSpan.FromSeconds(20)); // ждем пока MinoVel не ответит с командой

            // As a background thread it does not keep the process alive; it loops forever and logs
            // each exception so one failed send does not end it.
            var testTreeRequester = new Thread(
                () =>
                    {
                        while (true)
                        {
                            try
                            {
                                Thread.Sleep(TimeSpan.FromMinutes(3));
                                _channel.Send(StubId, new NetworkMessage("GetTree", null));
                            }
                            catch (Exception exc)
                            {
                                OpcDebug.debug(this, $"Какая то ошибка {exc}");
                            }
                        }
                    })
                                   {
                                       IsBackground = true
                                   };
            testTreeRequester.Start();
        }

        /// <summary>
        /// On each endpoint connection the whole tracked subscription is sent again; errors are
        /// only logged so the transport event is not disrupted.
        /// </summary>
        private void m_channel_EndPointConnected(object sender, EndPointConnectedEventArgs e)
        {
            try
            {
                Resubscribe();
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"Какая-то ошибка {exc}");
            }
        }

        /// <summary>
        /// Dispatches on the message type. Any other type is ignored, and exceptions from the cache
        /// are logged instead of being raised into the transport.
        /// </summary>
        private void pr_MessageReceived(object sender, TransportMessageReceivedEventArgs e)
        {
            NetworkMessage message = e.Message;
            try
            {
                switch (message.Type)
                {
                    case "GetTreeResponse":
                        if (message.Data != null)
                        {
                            this._cache.BuildCache(message.Data);
                        }

                        // Set even when Data is null, so the constructor's wait ends on any
                        // GetTreeResponse.
                        this._evt.Set();
                        OpcDebug.debug(this, "tree received");
                        break;
                    case "PropertyValueChanged":
                        if (message.Data == null)
                        {
                            OpcDebug.debug(this, "Пришли пустые данные");
                            break;
                        }

                        this._cache.UpdateCache(message.Data);
                        IEnumerable<PropertyValue> pvc = message.Data.GetCollection<PropertyValue>("PropertyValues");

                        OpcDebug.debug(this, $"Пришли данные от MinoVel в колличестве {pvc.Count()}");

                        break;
                    case "SubscribeResponse":
                        if (message.Data != null)
                        {
                            this._cache.UpdateCache(message.Data);
                        }

                        OpcDebug.debug(this, "пришел запрос на подписку");
                        break;
                }
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"error in message handler {exc}");
            }
        }

        /// <summary>
        /// Logs each PropertyId with its value as a string, then sends the values as a list under
        /// the PropertyValues key of a PropertiesValueChangedRequest; failures are only logged.
        /// </summary>
        public void WriteValues(IEnumerable<PropertyValue> enumerable)
        {
            try
            {
                OpcDebug.debug(
                    this,
                    "Пишем в MinoVel значения "
                    + string.Join(", ", enumerable.Select(p => $"{p.PropertyId}: {p.ValueContainer.GetString()}")));
                this._channel.Send(
                    StubId,
                    new NetworkMessage(
                        "PropertiesValueChangedRequest",
                        new DynamicData("PropertyValues", enumerable.ToList())));
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"Какая то ошибка {exc}");
            }
        }

        /// <summary>
        /// Detaches the handler before disposing the channel, and nulls both fields so a second
        /// Dispose skips every step.
        /// </summary>
        void IDisposable.Dispose()
        {
            OpcDebug.debug(this, "Destroy OPCProxy");
            if (this._channel != null)
            {
                this._channel.MessageReceived -= this.pr_MessageReceived;
                this._channel.Dispose();
            }

            this._channel = null;
            if (this._evt != null)
            {
                this._evt.Dispose();
            }

            this._evt = null;
        }

        internal void Subscribe(List<Guid> added)
        {
            try
            {
                // Only the IDs returned by IncrementRange go into the IDList of the Subscribe
                // message.
                var items = this._subscription.IncrementRange(added);
                this._channel.Send(StubId, new NetworkMessage("Subscribe", new DynamicData("IDList", items)));
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"Какая-то ошибка {exc}");
            }
        }

        internal void Unsubscribe(List<Guid> rems)
        {
            try
            {
                var items = this._subscription.DecrementRange(rems);
                this._channel.Send(StubId, new NetworkMessage("Unsubscribe", new DynamicData("IDList", items)));
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"Какая-то ошибка {exc}");
            }
        }

        private void Resubscribe()
        {
            try
            {
                // Sends all tracked IDs in one Subscribe message rather than only the changes.
                this._channel.Send(StubId, new NetworkMessage("Subscribe", new DynamicData("IDList", this._subscription.Items)));
            }
            catch (Exception exc)
            {
                OpcDebug.debug(this, $"Какая-то ошибка {exc}");
            }
        }
    }
}
