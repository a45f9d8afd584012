using System;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;

/// <summary>
/// Специфический набор перечисления для Core, включающий Data, Event и Tree типы шин.
/// </summary>
namespace MinoVel.Core.Bus.Common
{
    /// <summary>
    /// Режим работы шины.
    /// </summary>
    public enum EBusMode
    {
        /// <summary>
        /// Режим обмена с одним сервером.
        /// </summary>
        SingleServer,
        /// <summary>
        /// Режим обмена с несколькими серверами.
        /// </summary>
        MultiServer,
    }

    /// <summary>
    /// Каждое входящее сообщение обрабатывается потоком, который брался из ThreadPool.
    /// </summary>
    public enum SetResponseStrategy
    {
        /// <summary>
        /// Each member takes the numeric value of a connector strategy, so a cast between the two
        /// enums keeps its meaning; reordering ConnectorHandleMessageStrategy changes these values
        /// too.
        /// </summary>
        ThreadPool = ConnectorHandleMessageStrategy.BusThread,
        /// <summary>
        /// This equals SeparateThread, so it holds 1 while that member stays second.
        /// </summary>
        NewThread = ConnectorHandleMessageStrategy.SeparateThread,
    }

    /// <summary>
    /// Every client has these strategies:
    /// BusThread - only one common thread for all clients
    /// SeparateThread - every client has its own thread
    /// </summary>
    public enum ConnectorHandleMessageStrategy
    {
        /// <summary>
        /// The default for every factory method below is SeparateThread, not this value.
        /// </summary>
        BusThread,
        SeparateThread,
    }

    /// <summary>
    /// Every factory returns a disposable connector; the name becomes the display name shown in
    /// protocol messages.
    /// </summary>
    public interface IBusManager: IDisposable
    {
        /// <summary>
        /// By default each client gets its own message thread; pass BusThread to share one thread
        /// between clients.
        /// </summary>
        ITreeClient CreateTreeClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        ITreeServer CreateTreeServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataClient CreateDataClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataServer CreateDataServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        /// <summary>
        /// Channel, state and command connectors reuse the data client and server contracts, so
        /// each one differs only in the bus it is created on.
        /// </summary>
        IDataClient CreateChannelClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataServer CreateChannelServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataClient CreateStateClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataServer CreateStateServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataClient CreateCommandClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IDataServer CreateCommandServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IEventServer CreateEventServer(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
        IEventClient CreateEventClient(string name, ConnectorHandleMessageStrategy threading = ConnectorHandleMessageStrategy.SeparateThread);
    }
    
    /// <summary>
    /// Интерфейс серверного бизнес-уровня для шины данных,
    /// предоставляющей доступ к внешним тегам.
    /// </summary>
    public interface IOuterDataBusManager
    {
        /// <summary>
        /// Gives the data bus connectors for outer tags; the interface does not say whether each
        /// call creates a new instance.
        /// </summary>
        IDataClient GetClient();
        IDataServer GetServer();
    }

    /// <summary>
    /// Интерфейс серверного бизнес-уровня для шины дерева,
    /// предоставляющей доступ к внешним тегам.
    /// </summary>
    public interface IOuterTreeBusManager
    {
        /// <summary>
        /// Gives the tree bus connectors for outer tags.
        /// </summary>
        ITreeClient GetClient();
        ITreeServer GetServer();
    }
}
