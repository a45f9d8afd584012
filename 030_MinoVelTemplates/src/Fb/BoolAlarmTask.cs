/*
 * Raises and clears an alarm for one boolean signal. When it is enabled and the controlled value
 * equals the alarm value, an active alarm instance goes to the output; when that ends, an inactive
 * instance goes out with the previous user id. The previous alarm state comes back as an input, so
 * each run compares the wanted state with it and writes only on a change. Two private flags pass
 * information between runs, and OnInitailize must run first because it creates every leg.
 */
namespace MinoVel.Templates.Fb
{
    using System;
    using System.Linq;
    using MinoVel.Infrastructure.Value;
    using MinoVel.Infrastructure.Tools;
    using MinoVel.Infrastructure.Common;

    using CalcController;

    /// <summary>
    /// Задача контроля тревог для булевых свойств
    /// </summary>
    [DisplayName("Задача контроля тревог для булевых свойств")]
    [Description("При выходе значения за предупредительные или аварийные границы, формируется тревога. Входное контролируемое свойство и границы должны иметь хорошее качество, качество всех остальных входов не учитывается")]
    [Id("94971387-8d36-43f8-99ad-d9c6153da1de")]
    [Version("1.1", "70714294-FD1F-4A95-B914-49EB23AA4D57")]
    public class BoolAlarmTask : NativeTask
    {
        /// <summary>
        /// Set after every run that ends past the dirty check, except one that leaves the active
        /// state unchanged and writes nothing, so the next change seen only on AlarmState is taken
        /// as the echo of this task's own output and skipped once.
        /// </summary>
        private bool selfRequested;

        /// <summary>
        /// Set and checked in the same run: every path past the echo check clears it, so it is
        /// false at the start of each run.
        /// </summary>
        private bool isAckRequest;

        [Description("Предыдущее состояние тревоги")]
        [DisplayName("Тревога")]
        [Id("502D7C0A-A283-4C0C-969F-569BC4BE87E5")]
        public InputFbLeg<AlarmInstance> AlarmState
        {
            get;
            private set;
        }

        [Description("Включен ли контроль аварии")]
        [DisplayName("Включена")]
        [Id("B0CFA90D-4BAC-4C45-8DDF-05837F10A992")]
        public InputFbLeg<bool> Enable
        {
            get;
            private set;
        }

        [Description("Контролируемое свойство")]
        [DisplayName("Свойство")]
        [Id("71FC0A8B-A225-4B30-8B94-606B2AE249D5")]
        public InputFbLeg<bool> ControlProp
        {
            get;
            private set;
        }

        [Description("Аварийное значение")]
        [Id("B61DFD36-F0E8-4FA4-9F2F-8764C70CFD1A")]
        public InputFbLeg<bool> AlarmValue
        {
            get;
            private set;
        }

        [DisplayName("Сообщение")]
        [Id("DC3D6C50-AED8-4567-B950-C3BB32F39B13")]
        public InputFbLeg<string> AlarmMessage
        {
            get;
            private set;
        }

        [Description("Нужно ли квитирование тревоги")]
        [DisplayName("Квитирование")]
        [Id("284FFE16-52F3-43AA-86F3-B471A16085E1")]
        public InputFbLeg<int> NeedAck
        {
            get;
            private set;
        }


        [DisplayName("Тревога")]
        [Id("A68BB1D8-98AA-4B3B-9D21-D2022016EEA2")]
        public OutputFbLeg<AlarmInstance> Alarm
        {
            get;
            private set;
        }

        /// <summary>
        /// Message and acknowledgment type are copied only into a new instance, so a change to
        /// those inputs reaches the output at the next write.
        /// </summary>
        private AlarmInstance GetEmptyAlarmInstance() 
        {
            return new AlarmInstance
            {
                AlarmTime = DateTime.UtcNow,
                IsActive = false,
                Message = this.AlarmMessage.Value,
                NeedAck = (EAckType)this.NeedAck.Value
            };
        }

        /// <summary>
        /// Each run returns at one of five points, and only the path to the end writes the output.
        /// </summary>
        protected override void OnExecute()
        {
            // A change on the alarm-state input alone is either this task's own echo or an outside
            // change to the fed-back instance; any other dirty input means normal re-evaluation.
            if (this.AlarmState.IsDirty)
            {
                //Если тревога изменилась, а остальные входы нет
                bool isOtherInputsNotDirty = this.Inputs
                    .Where(i => i != this.AlarmState)
                    .All(i => i.IsDirty == false);

                if(isOtherInputsNotDirty)
                {
                    //Если эта тревога была запрошена нами, то не обрабатываем изменения
                    if (selfRequested)
                    {
                        selfRequested = false;
                        return;
                    }

                    // исходящая тревога была квитирована
                    isAckRequest = true;
                }
            }


            // Example: Enable true, ControlProp false and AlarmValue false give true; with Enable
            // false the result is false whatever the other two are.
            bool needAlarm = this.Enable.Value && this.ControlProp.Value == this.AlarmValue.Value;

            bool isCurrentAlarmEmpty = this.AlarmState.Value == null;

            AlarmInstance newAlarm = GetEmptyAlarmInstance();

            if (isCurrentAlarmEmpty)
            {
                // With no previous instance and no alarm needed, nothing is written, but the flags
                // are still set as after a write.
                if (needAlarm == false)
                {
                    selfRequested = true;
                    isAckRequest = false;
                    return;
                }
            }
            else
            {
                // установка в false сброса тревоги
                if (isAckRequest)
                {
                    selfRequested = true;
                    isAckRequest = false;
                    return;
                }

                //если появилась авария, а тревоги не было
                if (this.AlarmState.Value.IsActive == false && needAlarm)
                {
                    newAlarm.UserId = null;
                    newAlarm.AlarmTime = DateTime.UtcNow;
                }

                // Falling edge: the inactive instance keeps the user id of the previous instance.
                if (this.AlarmState.Value.IsActive == true && needAlarm == false)
                {
                    newAlarm.UserId = this.AlarmState.Value.UserId;
                    newAlarm.AlarmTime = DateTime.UtcNow;
                }


                // An unchanged active state writes nothing, so the alarm time of the current
                // instance is kept and no echo is awaited.
                if (this.AlarmState.Value.IsActive == needAlarm)
                {
                    isAckRequest = false;
                    return;
                }
            }

            // Reached when the active state changes, or when no instance existed and an alarm is
            // needed.
            newAlarm.IsActive = needAlarm;
            this.Alarm.Value = newAlarm;
            this.Alarm.CreationTime = DateTime.UtcNow;
            this.Alarm.Quality = Quality.GOOD;
            
            selfRequested = true;
            isAckRequest = false;
        }

        protected override void OnInitailize()
        {
            // The legs are assigned only here. With the defaults, Enable false and ControlProp
            // true against AlarmValue false, no alarm is needed until the inputs are set.
            this.AlarmState = new InputFbLeg<AlarmInstance>("AlarmState", this, ValueContainer.Create((AlarmInstance)null, true));
            this.ControlProp = new InputFbLeg<bool>("ControlProp", this, ValueContainer.Create(true, true));
            this.Enable = new InputFbLeg<bool>("Enable", this, ValueContainer.Create(false, true));
            this.AlarmValue = new InputFbLeg<bool>("AlarmValue", this, ValueContainer.Create(false, true));
            this.AlarmMessage = new InputFbLeg<string>("AlarmMessage", this, ValueContainer.Create(string.Empty, true));
            this.NeedAck = new InputFbLeg<int>("NeedAck", this, ValueContainer.Create(0, true));
            this.Alarm = new OutputFbLeg<AlarmInstance>("Alarm", this, ValueContainer.Create((AlarmInstance)null, true));
        }
    }
}
