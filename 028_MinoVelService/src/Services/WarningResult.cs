/*
 * Wraps a message given at construction, marked as a warning by default.
 */
namespace MinoVel.Service.Services
{
    public class WarningResult
    {
        public string Message { get; set; }
        /// <summary>
        /// Public field, not a property, so callers can set it false.
        /// </summary>
        public bool IsWarning = true;
        public WarningResult(string message)
        {
            Message = message;
        }
    }
}
