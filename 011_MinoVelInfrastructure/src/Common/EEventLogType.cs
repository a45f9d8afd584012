namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Enumeration of eventLogger event type
    /// </summary>
    public enum EEventLogType
    {
        /// <summary>
        /// Not defined type
        /// </summary>
        None = 0,
        /// <summary>
        /// User login success event type
        /// </summary>
        LoginSuccess = 1,
        /// <summary>
        /// User login failed event type
        /// </summary>
        LoginFailed = 2,
        /// <summary>
        /// User logoff event type
        /// </summary>
        Logout = 3,
        /// <summary>
        /// Property value change event type
        /// </summary>
        PropertyValueChanged = 4,
        /// <summary>
        /// Node created event type
        /// </summary>
        NodeCreated = 5,
        /// <summary>
        /// Node edited event type
        /// </summary>
        NodeEdited = 6,
        /// <summary>
        /// Node deleted event type
        /// </summary>
        NodeDeleted = 7,
        /// <summary>
        /// Node parent changed event type
        /// </summary>
        NodeParentChanged = 8,
        /// <summary>
        /// Node replaced event type
        /// </summary>
        NodeReplaced = 9,
        /// <summary>
        /// Alarm acknowledged event type
        /// </summary>
        AlarmAck = 10,
        /// <summary>
        /// User message event type
        /// </summary>
        UserMessage = 11,
        /// <summary>
        /// Alarm begin event type
        /// </summary>
        AlarmBegin = 12,
        /// <summary>
        /// Alarm reminder (repeat) event type
        /// </summary>
        AlarmRappel = 13,
        /// <summary>
        /// Alarm end event type
        /// </summary>
        AlarmEnd = 14,
        /// <summary>
        /// Measurement created event type
        /// </summary>
        MeasurementCreated = 15,
        /// <summary>
        /// Computation error event type
        /// </summary>
        ComputationError = 16,
        /// <summary>
        /// Computation error end event type
        /// </summary>
        ComputationErrorEnd = 17,
        /// <summary>
        /// Alarm error event type
        /// </summary>
        AlarmError = 18
    }
}
