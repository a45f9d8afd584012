using System;

namespace MinoVel.Infrastructure.Protocol
{
    /// <summary>
    /// Базовый интерфейс для передачи сообщений
    /// </summary>
    public interface ITransport : IDisposable
    {
        /// <summary>
        /// Получаем конечную точку сервера
        /// </summary>
        int Port { get; }
        /// <summary>
        /// Запуск сервера, указывается конечная точка порт
        /// </summary>
        /// <param name="port">Порт</param>
        void Start(int port);

        /// <summary>
        /// Используется системный порт для запуска сервера
        /// </summary>
        void Start();

        /// <summary>
        /// Отправляет сообщение на конечную точку
        /// </summary>
        /// <param name="serverId">ID конечной точки</param>
        /// <param name="message">Сообщение</param>
        void Send(string serverId, Message message);

        /// <summary>
        /// Counterpart of Send that takes no server ID. No target is named, so which endpoints
        /// receive the message is up to the implementation.
        /// </summary>
        void SendAll(Message message);

        /// <summary>
        /// Установка соединения с конечной точкой
        /// </summary>
        /// <param name="serverId">ID конечной точки</param>
        /// <param name="address">Адрес</param>
        /// <param name="port">Порт</param>
        void ConnectToServer(string serverId, string address, int port);
        /// <summary>
        /// Разрыв соединения с конечной точкой
        /// </summary>
        /// <param name="serverId">ID конечной точки</param>
        void CloseConnection(string serverId);

        /// <summary>
        /// Получение флага наличия конечной точки
        /// </summary>
        /// <param name="serverId">ID конечной точки</param>
        /// <returns>True если конечная точка есть</returns>
        bool Contains(string serverId);

        /// <summary>
        /// Остановка сервера
        /// </summary>
        void Stop();

        /// <summary>
        /// Событие получения сообщения
        /// </summary>
        event EventHandler<TransportMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Событие подключения сервера
        /// </summary>
        event EventHandler<EndPointConnectedEventArgs> EndPointConnected;

        /// <summary>
        /// Возвращает кол-во пакетов в очереди на отправку
        /// </summary>
        int GetQueueLength();
    }
}
