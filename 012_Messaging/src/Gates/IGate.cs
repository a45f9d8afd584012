using System;
using Common.Interfaces;

namespace Messaging.Gates
{
    /// <summary>
    /// A gate pairs one channel with one storage queue. Its Name can change when the handshake
    /// completes.
    /// </summary>
    public interface IGate : IDisposable,IGateStat
    {
        /// <summary>
        ///     Событие получения сообщения
        /// </summary>
        event EventHandler<ObjectArgs> Received;

        /// <summary>
        ///     Событие разрыва соединения
        /// </summary>
        event EventHandler Disconnected;

        /// <summary>
        ///     Запрещена ли отрпавка
        /// </summary>
        bool DisableSend { get; set; }

        /// <summary>
        ///     Имя гейта определяется именем сервера.
        ///     Устанавливается удалённой частью при рукопожатии
        /// </summary>
        string Name { get; }

        /// <summary>
        ///     Отправка сообщения
        /// </summary>
        /// <param name="obj"> 'Отправляемое сообщение'</param>
        void Send(object obj);

        /// <summary>
        ///     В очереди на отправку
        /// </summary>
        bool EmptySend { get; }

        /// <summary>
        /// Пустой гейт приёма
        /// </summary>
        bool EmptyReceive { get; }
        
        /// <summary>
        ///     Уже произошло обнмен заголовками и обмен имён - фактически готовы к обмену сообщения
        /// </summary>
        bool IsActivated { get; }

        /// <summary>
        ///     Событие перед посылкой сообщения
        /// </summary>
        event EventHandler<BeforeSendArgs> BeforeSend;

        /// <summary>
        /// Канал связи
        /// </summary>
        IChannel Channel { get; }

        /// <summary>
        /// Очередь
        /// </summary>
        INativeMessageQueue Queue { get; set; }
    }

    public interface IGateStat
    {
        /// <summary>
        /// These counters are shared by all gates with the same name.
        /// </summary>
        double SendedQty { get; }
        double ReceivedQty { get; }
        double AddedQty { get; }
    }

    public interface ITransportMessage
    {
        DateTime CreationTime { get; }

        DateTime QueuingTime { get; set; }

        DateTime PackingTime { get; set; }

        DateTime ReceiveTime { get; set; }
    }
}
