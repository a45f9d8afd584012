using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using System;

namespace Minovel.Archiver.Models
{
    /// <summary>
    /// модель Свойства (для фильтрации)
    /// </summary>
    internal class PropertyModel
    {
        private PropertyValue _lastPassedValue;
        private PropertyValue _lastValue;
        private EDataType _dataType;
        private EArchFilter _filter;
        private EArchFilter _configuredFilter;
        private double _limit;
        private int _defaultJitterTime;
        private int? _jitterTime;


        public PropertyModel(NodeProperty property)
        {
            NodeId = property.NodeId;
            Id = property.Id;

            Initialize(property);
        }

        public void Initialize(NodeProperty nodeProperty)
        {
            _dataType = nodeProperty.DataType;
            // A missing filter type means None (Timeout), which passes a value only when its creation
            // time differs from the last passed one.
            _configuredFilter = nodeProperty.ArchFilterType ?? EArchFilter.None;
            _limit = nodeProperty.TubeLimit ?? 0;
            _filter = NormalizeFilter(_configuredFilter, _dataType, _limit);
            _jitterTime = nodeProperty.JitterDuration;
            ArchPeriod = nodeProperty.ArchPeriod;

            IsArchive = nodeProperty.IsArchive;
            // Seeds the last values only on first setup, so a later Initialize keeps the filter
            // state already gathered.
            if ((nodeProperty.HasValue() && _lastPassedValue == null && _lastValue == null))
            {
                //если не было значения, то сохраняем
                _lastPassedValue = nodeProperty.Value;
                _lastValue = nodeProperty.Value;
            }
        }

        /// <summary>
        /// Нормализует выбранный тип архивного фильтра в зависимости от настроек свойства
        /// </summary>
        /// <param name="filter">исходный тип фильтра</param>
        /// <param name="dataType">тип данных доступных для фильтрации</param>
        /// <param name="limit">порог отсечения для числовых типов</param>
        private static EArchFilter NormalizeFilter(EArchFilter filter, EDataType dataType, double limit)
        {
            // Deadband filters need a number and a nonzero limit; otherwise they fall back to
            // plain value change.
            if (filter == EArchFilter.AbsoluteTube || filter == EArchFilter.RelativeTube)
                if (!dataType.IsNumType() || limit == 0)
                    return EArchFilter.DuplicateValue;

            // Jitter filtering is kept only for strings; any other type falls back to plain value
            // change.
            if (filter == EArchFilter.Jitter && dataType != EDataType.@String)
                return EArchFilter.DuplicateValue;

            return filter;
        }

        public void SetDefaultJitterTime(int defaultTime)
        {
            _defaultJitterTime = defaultTime;
        }

        #region props

        public Guid Id { get; private set; }
        public Guid NodeId { get; private set; }
        public bool IsArchive { get; private set; }
        public PropertyValue LastPassedValue { get { return _lastPassedValue; } }
        public int? ArchPeriod { get; private set; }

        #endregion

        /// <summary>
        /// Приводит значение к типу данных свойства; не приводимое значение получает значение
        /// типа по умолчанию и качество BAD_CONVERT
        /// </summary>
        /// <param name="value">значение</param>
        public PropertyValue Convert(PropertyValue value)
        {
            if (value.DataType == _dataType)
                return value;

            return ValueContainer.TryChangeType(value.ValueContainer, _dataType, false, out var container)
                ? PropertyValue.Create(value.PropertyId, container, value.CreationTime, value.Quality, value.UpdateTime, value.UserId)
                : PropertyValue.Create(value.PropertyId, ValueContainer.CreateDefault(_dataType), value.CreationTime, Quality.BAD_CONVERT, value.UpdateTime, value.UserId);
        }

        /// <summary>
        /// Имеется ли необходимость сохранягть данное значение в БД
        /// </summary>
        /// <param name="value">значение</param>
        public bool CanSaveToDb(PropertyValue value)
        {
            if (value == null) return false;

            bool result;
            // если нету предыдущего значения или у нового значения изменилось качество то сохраняем его
            if (_lastPassedValue == null || _lastPassedValue.Quality != value.Quality)
            {
                result = true;
            }
            else
            {
                result = Filter(value);
            }

            if (result)
            {
                _lastPassedValue = value;
            }

            // The last seen value is updated even when it is filtered out; the jitter check and
            // the periodic snapshot both use it.
            _lastValue = value;

            //сохраняем новое значение как последнее возможно оно реже будет проходить фильтр
            return result;
        }

        /// <summary>
        /// Возвращает результат прохождения фильтра указанным значением
        /// </summary>
        /// <param name="value">значение</param>
        /// <returns></returns>
        private bool Filter(PropertyValue value)
        {
            switch (_filter)
            {
                case EArchFilter.None:
                    return !_lastPassedValue.CreationTimeEquals(value);
                case EArchFilter.DuplicateValue:
                    return !_lastPassedValue.ValueEquals(value);
                case EArchFilter.AbsoluteTube:
                case EArchFilter.RelativeTube:
                    // A value that gives no double is dropped under deadband filters.
                    if (!value.ValueContainer.CanGetDouble())
                        return false;

                    var newVal = value.ValueContainer.GetDouble();

                    if (_lastPassedValue != null && _lastPassedValue.ValueContainer.CanGetDouble())
                    {
                        double upper = 0;
                        double lower = 0;
                        var oldVal = _lastPassedValue.ValueContainer.GetDouble();

                        //равные значения отсекаем сразу
                        if (oldVal.Equals(newVal))
                            return false;

                        if (_filter == EArchFilter.AbsoluteTube)
                        {
                            upper = oldVal + _limit;
                            lower = oldVal - _limit;
                        }
                        else if (_filter == EArchFilter.RelativeTube)
                        {
                            // Relative band scales with the old value: old 50, limit 0.1 gives
                            // bounds 45 and 55. With old 0 the band is zero wide, so any change
                            // passes.
                            upper = oldVal + Math.Abs(oldVal) * _limit;
                            lower = oldVal - Math.Abs(oldVal) * _limit;
                        }

                        // Reaching a bound exactly counts as a pass: old 10, limit 2 passes 12 and
                        // 8.
                        return newVal >= upper || newVal <= lower;
                    }
                    return true;
                case EArchFilter.Jitter:
                    // A per-property jitter time overrides the default set by
                    // SetDefaultJitterTime.
                    var jitterTime = _jitterTime != null ? _jitterTime.Value : _defaultJitterTime;

                    if (_lastValue != null)
                        return (value.CreationTime - _lastValue.CreationTime).TotalMilliseconds > jitterTime;

                    return true;
            }
            return false;
        }


        internal bool GetPeriodEnds(DateTime currentTime)
        {
            // A null or zero period turns snapshots off.
            if (_lastPassedValue == null || ArchPeriod == null || ArchPeriod == 0) return false;
            // Текущее время - последнее время
            var timeDelta = currentTime.Subtract(_lastPassedValue.CreationTime).TotalSeconds;

            // Проверка проходит заснапшещный период?
            if (timeDelta >= ArchPeriod)
            {
                // Генерируем значение
                var val = _lastValue ?? _lastPassedValue;
                // The snapshot takes the latest seen value but stamps it with the current time, so
                // the next period counts from now.
                _lastPassedValue = PropertyValue.Create(Id, val.ValueContainer,
                    currentTime, val.Quality, currentTime);
                _lastValue = _lastPassedValue;
                // Был ли фильтр по времени
                return true;
            }

            return false;
        }

        public void UpdateOptionForAttribute(AttributeItem ai)
        {
            if (ai.Name == "ArchFilterType")
            {
                var isParseSucc = TypeHelper.TryParseEnum<EArchFilter>(ai.StringVal, out var arcFilterTypeVal);
                // An unparsable filter name falls back to None (Timeout), then is normalized like at
                // setup.
                _configuredFilter = isParseSucc ? arcFilterTypeVal : EArchFilter.None;
                _filter = NormalizeFilter(_configuredFilter, _dataType, _limit);
            }
            
            if (ai.Name == "TubeLimit")
            {
                var isParseSucc = TypeHelper.TryParseFromString<double>(ai.StringVal, out var tubeLimitVal);
                _limit = isParseSucc ? tubeLimitVal : 0;
                // Changing the limit renormalizes the configured filter; a limit of 0 turns a
                // deadband filter into plain value change until a nonzero limit brings it back.
                _filter = NormalizeFilter(_configuredFilter, _dataType, _limit);
            }
            
            if (ai.Name == "JitterDuration")
            {
                TypeHelper.TryParseFromString<int>(ai.StringVal, out var result);
                // A failed parse leaves result at 0, which sets a jitter time of 0 rather than
                // falling back to the default.
                _jitterTime = result;
            }
            
            if (ai.Name == "ArchPeriod")
            {
                TypeHelper.TryParseFromString<int>(ai.StringVal, out var result);
                // A failed parse gives 0, which turns snapshots off.
                ArchPeriod = result;
            }
        }
    }
}
