using MinoVel.Infrastructure.Common;
using Unity;

namespace MinoVel.Infrastructure.Interfaces
{
    /// <summary>
    /// Lets a supplier add its core registrations to the container before its services are
    /// registered.
    /// </summary>
    public interface ISupplierCoreRegistrator
    {
        /// <summary>
        /// Вызывается Менеджером до регистрации сервисов поставщика.
        /// </summary>
        /// <param name="options">Настройки поставщика</param>
        /// <param name="container">Контейнер <seealso cref="IUnityContainer"/></param>
        void Register(DynamicData options, IUnityContainer container);
    }
}
