namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Edit form model for one property, built on the bindings named by Group. It holds data only:
    /// no setter checks anything, so every rule is up to the code that fills or reads it. Binding
    /// members such as MinSensorReading, UpperAlarm and BoolAlarm are null until assigned. A null
    /// Const inside a binding means no constant is set. The nullable numbers JitterDuration,
    /// TubeLimit, ArchPeriod, ScaleUpper and ScaleLower are null when unset, not zero. Flags
    /// default to false, so a new instance has ReadRights and ConfiguringRights off. Pairs such as
    /// ScaleLower and ScaleUpper, or the lower and upper alarm and warning limits, are not checked
    /// against each other here. The numeric alarm bindings and BoolAlarm can be filled together
    /// whatever DataType says. Each sensor range bound has a separate Templ member for the template
    /// value.
    /// </summary>
    public class PropEditModel
    {
        /// <summary>
        /// Identifier of the property being edited. It is null until assigned; nothing here creates
        /// it or checks its form.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Группа редактирования - на базе каких привязок основывается форма
        /// </summary>
        public string Group { get; set; }


        /// <summary>
        /// Вариант привязки нижней границы диапазона показаний
        /// </summary>
        public Binding<double> MinSensorReading { get; set; }
        /// <summary>
        /// Вариант привязки верхней границы диапазона показаний
        /// </summary>
        public Binding<double> MaxSensorReading { get; set; }
        /// <summary>
        /// Вариант привязки нижней границы диапазона показаний для образца
        /// </summary>
        public Binding<double> MinSensorReadingTempl { get; set; }
        /// <summary>
        /// Вариант привязки верхней границы диапазона показаний для образца
        /// </summary>
        public Binding<double> MaxSensorReadingTempl { get; set; }


        /// <summary>
        /// Разрешено чтение параметра
        /// </summary>
        public bool ReadRights { get; set; }
        /// <summary>
        /// Разрешено управление параметром
        /// </summary>
        public bool ConfiguringRights { get; set; }

        /// <summary>
        /// Требуется связь с параметром
        /// </summary>
        public bool LinkRequared { get; set; }
        /// <summary>
        /// Связанный параметр
        /// </summary>
        public object LinkedProp { get; set; }
        /// <summary>
        /// Разрешено чтение
        /// </summary>
        public bool LinkRead { get; set; }
        /// <summary>
        /// Разрешена запись
        /// </summary>
        public bool LinkWrite { get; set; }


        /// <summary>
        /// Вариант привязки, определяющий текущее значение
        /// </summary>
        public string Bind { get; set; }

        /// <summary>
        /// Привязка к шаблону
        /// </summary>
        public bool IsTemplateBinding { get; set; }
        /// <summary>
        /// Блокировка привязки к шаблону
        /// </summary>
        public bool LockEditBinding { get; set; }
        /// <summary>
        /// Id шаблона
        /// </summary>
        public string TemplateId { get; set; }


        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Тип данных
        /// </summary>
        public MinoVel.Infrastructure.Common.EDataType DataType { get; set; }
        /// <summary>
        /// Установленное значение
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Привязанное значение
        /// </summary>
        public string TemplatedValue { get; set; }
        /// <summary>
        /// Тригеры обновления значения
        /// </summary>
        public MinoVel.Entities.Common.EUpdateValueMode UpdateValueMode { get; set; }
        /// <summary>
        /// Не быть null
        /// </summary>
        public bool NotNull { get; set; }
        /// <summary>
        /// Архивируемый тег
        /// </summary>
        public bool IsArchive { get; set; }
        /// <summary>
        /// Вариант фильтра при записи в архив
        /// </summary>
        public string ArchFilterType { get; set; }
        /// <summary>
        /// Время дребезга для фильтра при записи в архив
        /// </summary>
        public int? JitterDuration { get; set; }
        /// <summary>
        /// Верхняя граница трубки
        /// </summary>
        public double? TubeLimit { get; set; }
        /// <summary>
        /// Период записи
        /// </summary>
        public int? ArchPeriod { get; set; }
        /// <summary>
        /// Образец тега является параметром по умолчанию
        /// </summary>
        public bool DefProp { get; set; }
        /// <summary>
        /// Только чтение
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Цвет тега
        /// </summary>
        public string Color { get; set; }
        /// <summary>
        /// Верхняя граница шкалы значения
        /// </summary>
        public double? ScaleUpper { get; set; }
        /// <summary>
        /// Нижняя граница шкалы значения
        /// </summary>
        public double? ScaleLower { get; set; }
        
        
        /// <summary>
        /// Формат отображения
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// Единицы измерения
        /// </summary>
        public string MeasUnit { get; set; }

        /// <summary>
        /// Является ли тег аварией
        /// </summary>
        public bool IsAlarm { get; set; }
        /// <summary>
        /// Привязка верхнего предела аварии для числового тега
        /// </summary>
        public AlarmBinding<double> UpperAlarm { get; set; }
        /// <summary>
        /// Привязка нижнего предела аварии для числового тега
        /// </summary>
        public AlarmBinding<double> LowerAlarm { get; set; }
        /// <summary>
        /// Привязка верхнего предела предупреждения для числового тега
        /// </summary>
        public AlarmBinding<double> UpperWarn { get; set; }
        /// <summary>
        /// Привязка нижнего предела предупреждения для числового тега
        /// </summary>
        public AlarmBinding<double> LowerWarn { get; set; }
        /// <summary>
        /// Привязка условия срабатывания для булевого тега
        /// </summary>
        public BoolAlarmBinding BoolAlarm { get; set; }
    }
    /// <summary>
    /// Контейнер для привязки значения
    /// </summary>
    public class Binding<T> where T : struct
    {
        /// <summary>
        /// Тип привязки на редактирование
        /// </summary>
        public EBindingTypes Type { get; set; }
        /// <summary>
        /// Значение константы при её наличии
        /// </summary>
        public T? Const { get; set; }
        /// <summary>
        /// Вариант привязки
        /// </summary>
        public string Bind { get; set; }
        /// <summary>
        /// Путь к тегу, которым привязаны лимиты аварии/предупреждения
        /// </summary>
        public string BindPath { get; set; }
        /// <summary>
        /// Привязка к шаблону
        /// </summary>
        public bool IsTemplateBinding { get; set; }
        /// <summary>
        /// Блокировка привязки к шаблону
        /// </summary>
        public bool LockEditBinding { get; set; }
    }
    /// <summary>
    /// Контейнер для привязки предела аварии
    /// </summary>
    public class AlarmBinding<T> : Binding<T> where T : struct
    {
        /// <summary>
        /// Сообщение тревоги
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Требование к подтверждению аварии
        /// </summary>
        public Infrastructure.Common.EAckType NeedAck { get; set; }

    }
    /// <summary>
    /// Контейнер для привязки условия срабатывания аварии булевого тега
    /// </summary>
    public class BoolAlarmBinding : AlarmBinding<bool>
    {

    }
}
