using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Сущность доменной модели
    /// </summary>
    public interface IDomainEntity : ICloneable
    {
    }
}
