using System;

namespace MinoVel.Infrastructure.ObjectModel
{
    /// <summary>
    /// Объекты с идентификаторгом
    /// </summary>
    public interface IHasId
    {
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        /// <returns>Идентификатор объекта</returns>
        Guid Id { get; }
    }
}
