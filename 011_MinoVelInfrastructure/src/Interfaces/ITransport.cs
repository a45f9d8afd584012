using MinoVel.Infrastructure.Communication;
using System;

namespace MinoVel.Infrastructure.Interfaces
{
    /// <summary>
    /// Interface for all channels which could send or receive NetworkMessage object
    /// </summary>
    public interface ITransport : IDisposable
    {
        /// <summary>
        /// Starts listening on the given port; Port then reports it.
        /// </summary>
        void Start(int port);

        /// <summary>
        /// Overload of Start without an explicit port.
        /// </summary>
        void Start();

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="serverId">Net connection id</param>
        /// <param name="message">NetworkMessage object</param>
        void Send(string serverId, NetworkMessage message);

        /// <summary>
        /// Sends the message over every connection.
        /// </summary>
        void SendAll(NetworkMessage message);

        /// <summary>
        /// serverId is the key that Send, Connected, Contains and CloseConnection use for this
        /// connection.
        /// </summary>
        void ConnectToServer(string serverId, string address, int port);

        /// <summary>
        /// Closes the connection identified by serverId.
        /// </summary>
        void CloseConnection(string serverId);

        /// <summary>
        /// Unlike Contains, this reports whether the connection is up now rather than just
        /// registered.
        /// </summary>
        bool Connected(string serverId);

        /// <summary>
        /// check if connection exists
        /// </summary>
        /// <param name="serverId"></param>
        /// <returns></returns>
        bool Contains(string serverId);

        /// <summary>
        /// Stop sending 
        /// </summary>
        void Stop();

        /// <summary>
        /// Port, which listen this instance
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Reports whether Start has been called and Stop has not.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Event, thrown when messagereceived from other side
        /// </summary>
        event EventHandler<TransportMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// The same event args type serves both connect and disconnect.
        /// </summary>
        event EventHandler<EndPointConnectedEventArgs> EndPointConnected;

        event EventHandler<EndPointConnectedEventArgs> EndPointDisconnected;

        /// <summary>
        /// Number of messages still waiting to be sent.
        /// </summary>
        int GetQueueLength();
    }

}
