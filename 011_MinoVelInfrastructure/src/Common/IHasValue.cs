using MinoVel.Infrastructure.Value;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Defines value for message
    /// </summary>
    public interface IHasValue
    {
        /// <summary>
        /// Giving value
        /// </summary>
        ValueContainer ValueContainer { get; }
    }
}
