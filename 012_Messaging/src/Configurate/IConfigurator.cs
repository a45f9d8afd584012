using System.Xml.Linq;
using Messaging.Gates;

namespace Messaging.Configurate
{
    /// <summary>
    /// Интерфейс конфигуратора задачи
    /// </summary>
    internal interface IConfigurator
    {
        /// <summary>
        /// Можно ли данным конфигуратором работать с источником
        /// </summary>
        bool CanConfigurate(XElement xel);

        /// <summary>
        /// Сконфигурировать задачу
        /// </summary>
        GateManager Configurate(XElement xel);
    }
}
