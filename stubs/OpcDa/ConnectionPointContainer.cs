// Stand-in for the COM connection point base of an OPC DA server object (the OPC DA COM
// definitions are not served, and COM does not exist here): the callback interfaces a server or
// group offers, and the one callback object a client advises for each.
using System;
using System.Collections.Generic;

namespace MinoVel.OPCDA_
{
    public class ConnectionPointContainer
    {
        private readonly Dictionary<Guid, object> _callbacks = new Dictionary<Guid, object>();

        /// <summary>Offers a callback interface that clients may advise.</summary>
        protected void RegisterInterface(Guid riid)
        {
            lock (_callbacks)
                _callbacks[riid] = null;
        }

        /// <summary>Connects the client's callback, as IConnectionPoint.Advise does.</summary>
        public ResultIDs Advise(Guid riid, object callback)
        {
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(riid, out var current))
                    return ResultIDs.E_NOINTERFACE;
                if (current != null)
                    return ResultIDs.E_FAIL;
                _callbacks[riid] = callback;
            }
            OnAdvise(riid);
            return ResultIDs.S_OK;
        }

        public ResultIDs Unadvise(Guid riid)
        {
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(riid, out var current) || current == null)
                    return ResultIDs.CONNECT_E_NOCONNECTION;
                _callbacks[riid] = null;
            }
            OnUnadvise(riid);
            return ResultIDs.S_OK;
        }

        public bool IsConnected(Guid riid) => GetCallback(riid) != null;

        public object GetCallback(Guid riid)
        {
            lock (_callbacks)
                return _callbacks.TryGetValue(riid, out var callback) ? callback : null;
        }

        public virtual void OnAdvise(Guid riid)
        {
        }

        public virtual void OnUnadvise(Guid riid)
        {
        }
    }
}
