/*
 * Data holder for alarm and warning settings: two acknowledgement flags, plus a property name,
 * limit value and message for each upper and lower limit. Every limit value is kept as a string.
 */
namespace MinoVel.ObjectTree.ManagerDataGenerator
{
    public class AlarmPropInfo
    {
        public bool NeedAlarmAck { get; set; }
        public bool NeedWarningAck { get; set; }
        public string UpperAlarmProperty { get; set; }
        public string UpperAlarmValue { get; set; }
        public string UpperAlarmMessage { get; set; }
        public string LowerAlarmProperty { get; set; }
        public string LowerAlarmValue { get; set; }
        public string LowerAlarmMessage { get; set; }

        /// <summary>
        /// The warning group repeats the alarm group's property, value and message layout, once for
        /// the upper limit and once for the lower.
        /// </summary>
        public string UpperWarnProperty { get; set; }
        public string UpperWarnValue { get; set; }
        public string UpperWarnMessage { get; set; }
        public string LowerWarnProperty { get; set; }
        public string LowerWarnValue { get; set; }
        public string LowerWarnMessage { get; set; }
    }


}
