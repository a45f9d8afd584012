using System.Collections.Generic;

using UdpTransport;
using UdpTransport.Statistic;
using UdpTransport.Migrate;

namespace UdpTransport
{
    /// <summary>
    /// Состояние работы сервиса.
    /// </summary>
    public enum ETaskState
    {
        /// <summary>
        /// Сервис остановлен.
        /// </summary>
        Stopped,

        /// <summary>
        /// Сервис запущен.
        /// </summary>
        Started
    }

    /// <summary>
    /// Представляет интерфейс для работы с менеджером соединения транспортного уровня.
    /// </summary>
    public interface IConnectionsManager : ILogging
    {
        /// <summary>
        /// Число учитываемых каналов.
        /// </summary>
        int CountChannels { get; }

        /// <summary>
        /// Текущее состояние сервиса.
        /// </summary>
        ETaskState TaskState { get; }

        /// <summary>
        /// Применить настройки конфигурации
        /// </summary>
        /// <param name="optionStr">Строка конфигурации</param>
        /// <returns>true, если происходит успешное применение настроек. В противном случае false</returns>
        bool Apply(string optionStr);

        /// <summary>
        /// Получить статистику по каналам
        /// </summary>
        /// <returns>Возвращает список статистик каналов</returns>
        LinkedList<ITransportStatistic> GetChannelStatistic();

        /// <summary>
        /// Получить статиcтику по сетевым сервисам
        /// </summary>
        /// <returns>Возвращает список статистик сетевых сервисов</returns>
        LinkedList<IMessengerStatistic> GetMessengerStatistic();
    }
}
