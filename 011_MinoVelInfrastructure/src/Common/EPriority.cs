namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Defines priority for messages, commands in queue
    /// </summary>
    public enum EPriority
    {
        /// <summary>
        /// Low priority object
        /// </summary>
        Low = 10,
        /// <summary>
        /// Medium priority object
        /// </summary>
        Medium = 50,
        /// <summary>
        /// High priority object
        /// </summary>
        High = 90
    }

    /// <summary>
    /// Implemented by queued items so a queue can order them by EPriority.
    /// </summary>
    public interface IHasPriority
    {
        /// <summary>
        /// Higher number means higher priority: Low 10, Medium 50, High 90.
        /// </summary>
        EPriority Priority { get; }
    }
}
