/*
 * Wraps an AlarmInstance as a value container. It serializes the alarm to JSON and then to bytes,
 * and reverses that when reading bytes back. It takes new values only from containers that report
 * CanGetAlarm, and runs the alarm through CloneInstance when a copy is made.
 */
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using Beldeno.Tools;


namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerAlarm : ValueContainer<AlarmInstance>
    {

        internal ValueContainerAlarm(AlarmInstance value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get { return EDataType.Alarm; }
        }

        public override byte[] ConvertValueToBytes()
        {
            // A default alarm serializes to null rather than to an empty array;
            // ConvertValueFromBytes turns null or empty input back into the default.
            if (Value == default(AlarmInstance))
                return null;
            
            var json = JsonHelper.SerializeObject(Value);
            return BitconverterExt.GetBytes(json);
        }

        
        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetAlarm())
                return false;
            SetValue(other.GetAlarm());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // A non-null alarm goes through CloneInstance before it is handed to the new
            // container; a null alarm is passed on as null, so CloneInstance is never called on
            // null.
            return new ValueContainerAlarm(Value == null ? null : Value.CloneInstance(), changeable);
        }

        public static AlarmInstance ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return default(AlarmInstance);
            var json = BitconverterExt.ToString(bytes);
            return JsonHelper.DeserializeObject<AlarmInstance>(json);
            
        }
        //Alarm
        public override bool CanGetAlarm()
        {
            // This reports true even when Value is null, so another alarm container's OnSetValue
            // can take a null alarm from this one.
            return true;
        }

        public override AlarmInstance GetAlarm()
        {
            return Value;
        }
        
    }
}
