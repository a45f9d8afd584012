using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Interfaces
{
    /// <summary>
    /// Интерфейс сервиса расширения
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Метод запуска сервиса
        /// </summary>
        /// <param name="options">Настройки</param>
        void Start(DynamicData options);
    }
}
