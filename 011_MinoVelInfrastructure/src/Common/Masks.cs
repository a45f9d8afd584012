using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Enumeration of masks for values
    /// </summary>
    [Flags]
    public enum Masks : int
    {
        /// <summary>
        /// Mask for quality value
        /// </summary>
        QUALITY = 192,
        /// <summary>
        /// Mask for status value
        /// </summary>
        STATUS = 252,
        /// <summary>
        /// Mask for limit value
        /// </summary>
        LIMIT = 3
    }
}
