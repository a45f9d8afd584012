using UdpTransport.Migrate;
using System.Net;

namespace UdpTransport
{
    /// <summary>
    /// Представляет интерфейс для работы с транспортным соединением.
    /// </summary>
    public interface ITransportChannel
    {
        /// <summary>
        /// Event on transport channel. IncomingMessage
        /// </summary>
        event IncomingData IncomingMessage;

        /// <summary>
        /// Event on transport channel. IncomingCommand
        /// </summary>
        event IncomingData IncomingCommand;

        /// <summary>
        /// Event on transport channel. Connect
        /// </summary>
        event ConnectionNotify Connect;

        /// <summary>
        /// Event on transport channel. Disconnect
        /// </summary>
        event ConnectionNotify Disconnect;

        /// <summary>
        /// Event on transport channel. SendFailure
        /// </summary>
        event ConnectionNotify SendFailure;
        
        /// <summary>
        /// Event on transport channel. SendSuccessfull
        /// </summary>
        event ConnectionNotify SendSuccessfull;

        /// <summary>
        /// Event on transport channel. Enabled
        /// </summary>
        event ConnectionNotify Enabled;

        /// <summary>
        /// Statistic information about the channel. Data obtained from the channel packet.
        /// </summary>
        event TransportChannelNotify ChannelNotify; 

        /// <summary>
        /// Sends the bytes as a command, separate from ordinary messages, which arrive through
        /// IncomingCommand.
        /// </summary>
        void SendCommand(byte[] data);
        /// <summary>
        /// Closing is expected to raise Disconnect for subscribers of this channel.
        /// </summary>
        void Close();

        /// <summary>
        /// Returns the remote endpoint this channel exchanges packets with.
        /// </summary>
        IPEndPoint GetEndPoint();

        /// <summary>
        /// True while sent data still awaits a delivery confirmation from the peer.
        /// </summary>
        bool WaitForConfirm { get; }
        string Protocol { get; }

        void MakeStatic();
    }
}
