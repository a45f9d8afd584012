using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Провалы свойств
    /// </summary>
    [Flags]
    public enum Limits : int
    {
        /// <summary>
        /// Не в тревоге
        /// </summary>
        OK = 0,
        /// <summary>
        /// Нижний уровень
        /// </summary>
        LOW = 1 << 0,
        /// <summary>
        /// Верхней уровень
        /// </summary>
        HIGH = 1 << 1,
        /// <summary>
        /// Константа
        /// </summary>
        CONST = LOW | HIGH
    };
}
