/*
 * Checks one numeric input against up to four enabled limits and publishes an alarm record on the
 * Alarm output, which comes back through the AlarmState input on a later execution. OnExecute
 * first decides whether a change of AlarmState alone is an operator acknowledgement or only the
 * echo of this block's own write. It then evaluates the limits through GenerateAlarm and hands off
 * to AckAlarm, SetNewAlarm (and SetNewAlarmPriority), SetInActive or an empty record. The two
 * private flags carry that echo and acknowledgement state between executions, and each writing
 * path sets selfRequested and clears ackRequest.
 */
using MinoVel.CalcController;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using System;
using System.Linq;

namespace MinoVel.Templates.Fb
{
	[DisplayName("Задача контроля тревог для числовых свойств")]
	[Description("Если зачние свойства принимает аварийное значение, формируется тревога. Входное контролируемое свойство должно иметь хорошее качество, качество всех остальных входов не учитывается")]
	[Id("735ce42b-a4a6-4823-9d0f-a6677f09ac1d")]
	[Version("1.0", "20D58BBF-C1EA-4400-9A4D-FEBE45FD231A")]
	public class NumericAlarmTask : NativeTask
	{
		/// <summary>
		/// Set after each write to Alarm, so that the next execution in which only AlarmState has
		/// changed because of that write is swallowed instead of being taken as an acknowledgement.
		/// </summary>
		private bool selfRequested = false;

		/// <summary>
		/// Raised when AlarmState changed while no other input did and no echo was pending; it is
		/// consumed in the same execution by AckAlarm, which clears it.
		/// </summary>
		private bool ackRequest = false;

		/// <summary>
		/// Previous alarm record, expected to be the value this block last put on Alarm; it is null
		/// before the first write, and SetNewAlarmPriority modifies its Value directly.
		/// </summary>
		[DisplayName("Тревога")]
		[Description("Предыдущее состояние тревоги")]
		[Id("3F3A76F1-7144-480A-8401-9E128B32F25E")]
		public InputFbLeg<AlarmInstance> AlarmState { get; private set; }

		[DisplayName("Свойство")]
		[Description("Контролируемое свойсвто")]
		[Id("319FF08F-7615-4F6B-8671-FAD2B4A397B5")]
		public InputFbLeg<double> ControlProp { get; private set; }

		[Description("Верхняя аварийная граница")]
		[Id("18C18AA2-9C2E-4CB8-8BDE-6367227950DE")]
		public InputFbLeg<double> MaxAlarm { get; private set; }

		[Description("Включен ли контроль за верхней аварийной границей")]
		[Id("38D874C1-9925-4EEA-8E79-C07BB244E056")]
		public InputFbLeg<bool> MaxAlarmEnable { get; private set; }

        [Description("Сообщение при превышении верхней аварийной границы")]
        [Id("6C7B312B-1F9F-4F83-9BFC-F58BCAEBDB7E")]
        public InputFbLeg<string> MaxAlarmMessage { get; private set; }

        [Description("Нужно ли квитирование тревоги при превышении верхней аварийной границы")]
        [Id("59277489-6D5E-4C33-A9C9-84451B4935CD")]
        public InputFbLeg<int> MaxAlarmNeedAck { get; private set; }

        [Description("Нижняя аварийная граница")]
        [Id("000DD94B-7FBF-4B68-A1BE-2388DB31410E")]
        public InputFbLeg<double> MinAlarm { get; private set; }

		[Description("Включен ли контроль за нижней аварийной границей")]
		[Id("EED96981-D823-4416-8F8F-43B14BE60C96")]
		public InputFbLeg<bool> MinAlarmEnable { get; private set; }

        [Description("Сообщение при пересечении нижней аварийной границы")]
        [Id("58843CCC-472F-4156-A145-F400167D958D")]
        public InputFbLeg<string> MinAlarmMessage { get; private set; }

        [Description("Нужно ли квитирование тревоги при пересечении нижней аварийной границы")]
        [Id("3FCAE1CB-27BD-47A9-893F-AA76C6B8C25A")]
        public InputFbLeg<int> MinAlarmNeedAck { get; private set; }

        [Description("Верхняя предупредительная граница")]
        [Id("48BA21FB-804A-4EF4-BF88-EF9316D921B1")]
        public InputFbLeg<double> MaxWarning { get; private set; }

		[Description("Включен ли контроль за верхней предупредительной границей")]
		[Id("2156CA61-E016-47A3-8806-58E78C69570C")]
		public InputFbLeg<bool> MaxWarningEnable { get; private set; }

        [Description("Сообщение при превышении верхней предупредительной границы")]
        [Id("4C3F3C8D-A51A-42F6-B2D5-A7F8137C9B8D")]
        public InputFbLeg<string> MaxWarningMessage { get; private set; }

        [Description("Нужно ли квитирование тревоги при превышении верхней предупредительной границы")]
        [Id("F8D15D17-8214-43BF-BC4E-0B718E41DE5F")]
        public InputFbLeg<int> MaxWarningNeedAck { get; private set; }

        [Description("Нижняя предупредительная граница")]
        [Id("9B8A31E1-9787-48A3-9308-06F3DC3C1AC2")]
        public InputFbLeg<double> MinWarning { get; private set; }

		[Description("Включен ли контроль за нижней предупредительной границей")]
		[Id("9FE5F41E-466F-4772-B260-A4FFE4FF5D1A")]
		public InputFbLeg<bool> MinWarningEnable { get; private set; }

        [Description("Сообщение при пересечении нижней предупредительной границы")]
        [Id("EBA89355-386C-42FA-B3FB-9009500B13BC")]
        public InputFbLeg<string> MinWarningMessage { get; private set; }

        [Description("Нужно ли квитирование тревоги при пересечении нижней предупредительной границы")]
        [Id("EF34AD45-F4D9-426E-8FA4-B6BD33EF771A")]
        public InputFbLeg<int> MinWarningNeedAck { get; private set; }

        [DisplayName("Тревога")]
        [Id("FEB0D601-C2C8-4E0B-9DC2-8660EC610781")]
		public OutputFbLeg<AlarmInstance> Alarm { get; private set; }


		/// <summary>
		/// Returns true and builds an active record only when the control value and the limit both
		/// carry GOOD quality, the check is enabled and the limit is reached; otherwise both outs
		/// are null. The enable, message and acknowledgement settings arrive as plain values, so
		/// their quality is never looked at.
		/// </summary>
		private static bool GenerateAlarm(InputFbLeg<double> controlProp,
			InputFbLeg<double> limit, bool hi, int priority, bool alarmEnable, string message, int needAck,
			out AlarmInstance instance, out InputFbLeg<double> currProp)
		{
			instance = null;
			currProp = null;

			if (!controlProp.Quality.HasFlag(Quality.GOOD) ||
				controlProp.Quality == Quality.None ||
				!limit.Quality.HasFlag(Quality.GOOD) ||
				!alarmEnable)
				return false;

			// && binds tighter than ||, so this reads as (hi and value >= limit) or (not hi and
			// value <= limit); equality already counts, e.g. value 100 with MaxAlarm 100 raises
			// the upper alarm.
			if (hi && controlProp.Value >= limit.Value ||
				!hi && controlProp.Value <= limit.Value)
			{
				currProp = controlProp;
				// The value is formatted with the invariant culture, so 12.5 is stored as "12.5"
				// whatever the server locale; NeedAck is a direct cast of the integer input.
				instance = new AlarmInstance()
				{
					Priority = priority,
					AlarmTime = DateTime.UtcNow,
					Value = controlProp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
					NeedAck = (EAckType)needAck,
					Message = message,
					IsActive = true,
					IsEnabled = true
				};
				return true;
			}

			return false;
		}

		/// <summary>
		/// Record used to mean no alarm: priority 0, empty message, inactive, no acknowledgement
		/// needed, stamped with the current time.
		/// </summary>
		private AlarmInstance GetEmptyAlarmInstance()
		{
			return new AlarmInstance()
			{
				Priority = 0,
				Message = String.Empty,
				IsActive = false,
				NeedAck = EAckType.NoAck,
				AlarmTime = DateTime.UtcNow,
			};
		}

		/// <summary>
		/// The limit checks in the || chain short-circuit, so the first violated one wins in the
		/// order upper alarm, lower alarm, upper warning, lower warning. For example, value 105
		/// with MaxAlarm 100 and MaxWarning 90 both enabled yields priority 901, and the warning
		/// checks never run. If none fires, newAlarm ends as null from the last call.
		/// </summary>
		protected override void OnExecute()
		{
			// Проверка запроса на квитирование 
			if (AlarmState.IsDirty && Inputs.Where(i => i != AlarmState).All(i => !i.IsDirty))
			{
				// Если запрос на перезапись тревог сформирован данным блоком, то снимаем флаг, не производим квитирование
				if (selfRequested)
				{
					// The block's own write has come back; clearing the flag here means the next
					// change to AlarmState alone will count as an acknowledgement.
					selfRequested = false;
					return;
				}

				// Устанавливаем факт запроса на квитирование тревоги
				ackRequest = true;
			}

			// Проверка нарушения хотя бы одной из уставок
			bool hasNewAlarm =
				GenerateAlarm(ControlProp, MaxAlarm, true, 901, MaxAlarmEnable.Value, MaxAlarmMessage.Value, MaxAlarmNeedAck.Value, out AlarmInstance newAlarm, out InputFbLeg<double> curProp)
			 || GenerateAlarm(ControlProp, MinAlarm, false, 901, MinAlarmEnable.Value, MinAlarmMessage.Value, MinAlarmNeedAck.Value, out newAlarm, out curProp)
			 || GenerateAlarm(ControlProp, MaxWarning, true, 801, MaxWarningEnable.Value, MaxWarningMessage.Value, MaxWarningNeedAck.Value, out newAlarm, out curProp)
			 || GenerateAlarm(ControlProp, MinWarning, false, 801, MinWarningEnable.Value, MinWarningMessage.Value, MinWarningNeedAck.Value, out newAlarm, out curProp);

			// Если нужно выполнить квитирование (поступил запрос на перезапись данных по факту квитирования)
			// Данная проверка выполняется в первую очередь независимо от наличия тревоги и ее состояния в подсистеме тревог
			if (ackRequest)
			{
				// Acknowledgement takes precedence over new or cleared alarms in this execution;
				// newAlarm is null here when hasNewAlarm is false.
				AckAlarm(hasNewAlarm, newAlarm);
				return;
			}

			if (hasNewAlarm)
			{
				SetNewAlarm(newAlarm);
				return;
			}

			// Текущая тревога активна?
			if (AlarmState.Value != null && AlarmState.Value.IsActive)
			{
				// Ни одна из уставок не нарушена, снимаем активность тревоги
				SetInActive();
				return;
			}

			// Если в предыдущем цикле не была установлена тревога
			if (AlarmState.Value == null)
			{
				// Reached only with no violation and no previous record, as on the first
				// executions after OnInitailize; a previous record that is already inactive falls
				// through with nothing written.
				Alarm.Value = GetEmptyAlarmInstance();
				Alarm.CreationTime = DateTime.UtcNow;
				Alarm.Quality = Quality.GOOD;
				// Запрос на перезапись флагов
				selfRequested = true;
				ackRequest = false;
			}
		}

		/// <summary>
		/// Writes a fresh record when there is no previous one, defers to SetNewAlarmPriority when
		/// the priority changed (e.g. 901 after 801), and otherwise reactivates an inactive record
		/// of the same priority.
		/// </summary>
		private void SetNewAlarm(AlarmInstance newAlarm)
		{
			// Если нет предыдущих тревог
			if (AlarmState.Value == null)
			{
				// Установка новой тревоги
				Alarm.Value = newAlarm;
				Alarm.CreationTime = DateTime.UtcNow;
				Alarm.Quality = Quality.GOOD;
				// Запрос на перезапись флагов
				selfRequested = true;
				ackRequest = false;
				return;
			}

			// Если приоритет не совпадает
			if (AlarmState.Value.Priority != newAlarm.Priority)
			{
				SetNewAlarmPriority(newAlarm);
				return;
			}

			// Установка нового состояния тревоги; an alarm already active at this priority is
			// left as it is, nothing is written and so no echo is awaited.
			if (!AlarmState.Value.IsActive)
			{
				Alarm.Value = newAlarm;
				// Creation time follows the alarm time of the new record rather than a separate
				// clock read.
				Alarm.CreationTime = Alarm.Value.AlarmTime;
				Alarm.Quality = Quality.GOOD;
				Alarm.Value.IsActive = true;

				// Запрос на перезапись флагов
				selfRequested = true;
				ackRequest = false;
			}
		}

		/// <summary>
		/// Lower numbers rank lower here, so an 801 record arriving over a 901 record is a
		/// downgrade. On a downgrade while the current record is unacknowledged, a current record
		/// that needs acknowledgement is re-sent with a fresh time instead of the new one, so the
		/// stronger alarm stays visible until acknowledged. In every other case the new record is
		/// sent as active.
		/// </summary>
		private void SetNewAlarmPriority(AlarmInstance newAlarm)
		{
			// Если приоритет новой тревоги меньше и текущая не квитирована
			if (newAlarm.Priority < AlarmState.Value.Priority && !AlarmState.Value.IsAck)
			{
				// Если нужно квитирование, то снимаем факт срабатывания текущей
				if (newAlarm.NeedAck > EAckType.NoAck)
				{
					// This changes the instance held by the AlarmState input itself, and that same
					// instance is what the next branch sends when it needs acknowledgement.
					AlarmState.Value.IsActive = false;
				}

				// Если текущая тревога нуждается в квитировании, то сохраняем ее
				if (AlarmState.Value.NeedAck > EAckType.NoAck)
				{
					Alarm.Value = AlarmState.Value;
					Alarm.Value.AlarmTime = DateTime.UtcNow;
				}
				else
				{
					Alarm.Value = newAlarm;
				}
			}
			else
			{
				// Clearing UserId when acknowledgement is needed drops the previous acknowledger,
				// so the new record starts unacknowledged.
				newAlarm.IsActive = true;

				// Сброс данных о квитировании
				if (newAlarm.NeedAck > EAckType.NoAck)
					newAlarm.UserId = null;

				// Установка новой тревоги
				Alarm.Value = newAlarm;
			}

			// Shared tail for both branches: creation time, GOOD quality and the echo flag.
			Alarm.CreationTime = DateTime.UtcNow;
			Alarm.Quality = Quality.GOOD;
			// Запрос на перезапись флагов
			selfRequested = true;
			ackRequest = false;
		}

		/// <summary>
		/// A pending acknowledgement only replaces the output when a lower-priority violation is
		/// present now; e.g. a 901 alarm acknowledged while the value sits only in the warning band
		/// gives the 801 record. Otherwise nothing is written, but the flags are still updated.
		/// AlarmState.Value's priority is read whenever hasNewAlarm is true.
		/// </summary>
		private void AckAlarm(bool hasNewAlarm, AlarmInstance newAlarm)
		{
			// Если была тревога, но ее приоритет выше тогда устанавливается новая тревога
			if (hasNewAlarm && newAlarm.Priority < AlarmState.Value.Priority)
			{
				Alarm.Value = newAlarm;
				Alarm.CreationTime = DateTime.UtcNow;
				Alarm.Quality = Quality.GOOD;
			}
			// Запрос на перезапись флагов
			selfRequested = true;
			ackRequest = false;
		}

		/// <summary>
		/// Called when no limit is violated but the previous record is active. An acknowledged
		/// record is replaced by the empty one, while an unacknowledged one is cloned with a fresh
		/// time so it stays pending but inactive.
		/// </summary>
		private void SetInActive()
		{
			if (AlarmState.Value.IsAck)
			{
				Alarm.Value = GetEmptyAlarmInstance();
			}
			else
			{
				Alarm.Value = AlarmState.Value.CloneInstance();
				Alarm.Value.AlarmTime = DateTime.UtcNow;
			}

			// Applies to both branches; the empty record is already inactive, so this line changes
			// only the clone.
			Alarm.Value.IsActive = false;
			Alarm.CreationTime = DateTime.UtcNow;
			Alarm.Quality = Quality.GOOD;

			// Запрос на перезапись флагов
			selfRequested = true;
			ackRequest = false;
		}

		/// <summary>
		/// Every enable defaults to false and every limit to 0.0, so no alarm is raised until an
		/// enable input is set. AlarmState and Alarm start null, which leads OnExecute to the
		/// empty-record branch while nothing is violated.
		/// </summary>
		protected override void OnInitailize()
		{
			AlarmState = new InputFbLeg<AlarmInstance>(nameof(AlarmState), this, ValueContainer.Create<AlarmInstance>(null, true));
			ControlProp = new InputFbLeg<double>(nameof(ControlProp), this, ValueContainer.Create(0.0, true));
			MaxAlarm = new InputFbLeg<double>(nameof(MaxAlarm), this, ValueContainer.Create(0.0, true));
			MaxAlarmEnable = new InputFbLeg<bool>(nameof(MaxAlarmEnable), this, ValueContainer.Create(false, true));
			MaxAlarmMessage = new InputFbLeg<string>(nameof(MaxAlarmMessage), this, ValueContainer.Create(string.Empty, true));
			MaxAlarmNeedAck = new InputFbLeg<int>(nameof(MaxAlarmNeedAck), this, ValueContainer.Create(0, true));
			MinAlarm = new InputFbLeg<double>(nameof(MinAlarm), this, ValueContainer.Create(0.0, true));
			MinAlarmEnable = new InputFbLeg<bool>(nameof(MinAlarmEnable), this, ValueContainer.Create(false, true));
			MinAlarmMessage = new InputFbLeg<string>(nameof(MinAlarmMessage), this, ValueContainer.Create(string.Empty, true));
			MinAlarmNeedAck = new InputFbLeg<int>(nameof(MinAlarmNeedAck), this, ValueContainer.Create(0, true));
			MaxWarning = new InputFbLeg<double>(nameof(MaxWarning), this, ValueContainer.Create(0.0, true));
			MaxWarningEnable = new InputFbLeg<bool>(nameof(MaxWarningEnable), this, ValueContainer.Create(false, true));
			MaxWarningMessage = new InputFbLeg<string>(nameof(MaxWarningMessage), this, ValueContainer.Create(string.Empty, true));
			MaxWarningNeedAck = new InputFbLeg<int>(nameof(MaxWarningNeedAck), this, ValueContainer.Create(0, true));
			MinWarning = new InputFbLeg<double>(nameof(MinWarning), this, ValueContainer.Create(0.0, true));
			MinWarningEnable = new InputFbLeg<bool>(nameof(MinWarningEnable), this, ValueContainer.Create(false, true));
			MinWarningMessage = new InputFbLeg<string>(nameof(MinWarningMessage), this, ValueContainer.Create(string.Empty, true));
			MinWarningNeedAck = new InputFbLeg<int>(nameof(MinWarningNeedAck), this, ValueContainer.Create(0, true));
			Alarm = new OutputFbLeg<AlarmInstance>(nameof(Alarm), this, ValueContainer.Create<AlarmInstance>(null, true));
		}
	}
}
