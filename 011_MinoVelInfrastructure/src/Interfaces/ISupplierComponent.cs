using System;
using MinoVel.Infrastructure.Common;
using Unity;

namespace MinoVel.Infrastructure.Interfaces
{
    /// <summary>
    /// Component loaded by a supplier; the manager calls Initialize, then OnInitializeFinished once
    /// all of the supplier's objects exist, and Dispose when the component is released.
    /// </summary>
    public interface ISupplierComponent : IDisposable
    {
        /// <summary>
        /// Null means no initialization order is given for this component.
        /// </summary>
        int? InitializePriority { get; }

        /// <summary>
        /// Вызывается Менеджером. Здесь можно сделать необходимые предварительные работы с данными.
        /// (Для компонентов, которые нуждаются в данных, создаются объекты - из TreeTransactor)
        /// для предварительного или окончательного создания компонента.
        /// </summary>
        /// <param name="settings">Настройки для создания компонента</param>
        /// <param name="container">Контейнер <seealso cref="IUnityContainer"/></param>
        void Initialize(DynamicData settings, IUnityContainer container);

        /// <summary>
        /// Имя компонента
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Вызывается Менеджером после завершения создания всех объектов поставщика.
        /// </summary>
        /// <param name="container">Контейнер <seealso cref="IUnityContainer"/></param>
        void OnInitializeFinished(IUnityContainer container);
    }
}
