/*
 * A no-op ITransport: starting, stopping, sending, connecting and closing do nothing, Contains
 * reports no known server and GetQueueLength reports zero. Port keeps its default of 0 because
 * nothing here assigns it, and MessageReceived can only be raised through the private helper
 * below.
 */
using System;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Protocol.Transport
{
    public sealed class EmptyTransport : ITransport
    {
        #region IDisposable

        public void Dispose()
        {
            
        }

        #endregion


        #region ITransport

        public event EventHandler<TransportMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<EndPointConnectedEventArgs> EndPointConnected;

        public int Port { get; private set; }

        public void Start(int port)
        {
            
        }

        public void Start()
        {
            
        }

        public void Send(string serverId, Message message)
        {
            
        }

        public void SendAll(Message message)
        {
            
        }

        public void ConnectToServer(string serverId, string address, int port)
        {
            
        }

        public void CloseConnection(string serverId)
        {
            
        }

        public bool Contains(string serverId)
        {
            return false;
        }

        public void Stop()
        {

        }

        public int GetQueueLength()
        {
            return 0;
        }


        private void RaiseMessageReceived(TransportMessageReceivedEventArgs e)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot turn the call into a null invocation.
            var handler = MessageReceived;
            if (handler != null) handler(this, e);
        }

        #endregion
    }
}
