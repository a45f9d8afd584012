using System;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Фундаментальный тип. Представляет значение свойства.
    /// </summary>
    public sealed class PropertyValue : IHasValue, IDomainEntity, ICloneable
    {
        #region .ctors

        /// <summary>
        /// Private, so values are built only through Create or ClonePropertyValue. DataType is
        /// always taken from the container and is never passed in separately.
        /// </summary>
        private PropertyValue(Guid propertyId, ValueContainer value, DateTime creationTime, Quality quality, DateTime updateTime, Guid? userId)
        {
            CreationTime = creationTime;
            UpdateTime = updateTime;
            Quality = quality;
            PropertyId = propertyId;

            if (value == null)
                throw new ArgumentNullException("value");

            // A container whose Changeable is true is rejected with ArgumentException.
            if (value.Changeable)
                throw new ArgumentException("ValueContainer не должен быть изменяемым");

            ValueContainer = value;
            UserId = userId;
            DataType = value.DataType;
        }

        #endregion

        #region Фабрика

        /// <summary>
        /// Метод фабрики значений свойств. Использовать вместо конструктора.
        /// </summary>
        /// <param name="propertyId">Id свойства</param>
        /// <param name="value">Контейнер значения свойства</param>
        /// <param name="creationTime">Время создания</param>
        /// <param name="quality">Состояние качества данных</param>
        /// <param name="updateTime">Время обновления OPC</param>
        /// <param name="userId">Пользователь</param>
        /// <returns>Значение свойства.</returns>
        public static PropertyValue Create(Guid propertyId, ValueContainer value, DateTime? creationTime = null, 
            Quality quality = Quality.GOOD, DateTime? updateTime = null, Guid? userId = null)
        {
            // Missing times default to UTC now. The two UtcNow reads are separate, so CreationTime
            // and UpdateTime can differ slightly when both are omitted. Quality defaults to GOOD
            // here, unlike the BAD fallback in PropValueJsonConverter.ReadJson.
            return new PropertyValue(propertyId, value, creationTime ?? DateTime.UtcNow, quality, updateTime ?? DateTime.UtcNow, userId);
        }


        /// <summary>
        /// Идентификатор
        /// </summary>
        public Guid PropertyId { get; private set; }

        #endregion

        #region IHasValue members

        /// <summary>
        /// Время создания типа 
        /// </summary>
        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Время обновления OPC
        /// </summary>
        public DateTime UpdateTime { get; private set; }

        /// <summary>
        /// Состояние качества данных
        /// </summary>
        public Quality Quality { get; private set; }

        /// <summary>
        /// Пользователь
        /// </summary>
        public Guid? UserId { get; private set; }

        /// <summary>
        /// Контейнер значения свойства
        /// </summary>
        public ValueContainer ValueContainer { get; private set; }

        #endregion

        #region IEqualComparable members

        /// <summary>
        /// Определяет, равен ли текущий экземпляр указанному объекту.
        /// ВНИМАНИЕ, УЖЕ НЕТ РЕФЕРЕНСНОГО РАВЕНСТВА!!!
        /// </summary>
        /// <returns>
        /// true, если указанный объект равен текущему объекту; в противном случае — false.
        /// </returns>
        /// <param name="obj">Объект, который требуется сравнить с текущим объектом.</param>
        public override bool Equals(object obj)
        {
            // Compares by value through FullEquals. Any non-PropertyValue, including null, is
            // unequal.
            return FullEquals(obj as PropertyValue);
        }

        /// <summary>
        /// Явное равенство. Выполняется сравнение всех полей этих объектов с помощью оператора сравнения '=='
        /// </summary>
        /// <returns>Равны ли объекты по всем свойствам.</returns>
        public bool FullEquals(PropertyValue pv)
        {
            if (pv == null)
            {
                return false;
            }

            // UserId and DataType are not compared, so two values that differ only in the user are
            // equal.
            return PropertyId == pv.PropertyId
                && Equals(ValueContainer, pv.ValueContainer)
                && CreationTime == pv.CreationTime
                && Quality == pv.Quality
                && UpdateTime == pv.UpdateTime;
        }

        /// <summary>
        /// Явное равенство. Выполняется сравнение по значению, приведення значений к общему типу
        /// </summary>
        /// <returns>Равны ли объекты по значению.</returns>
        public bool ValueEquals(PropertyValue pv)
        {
            if (pv == null)
            {
                return false;
            }
            // PropertyId, quality and times are ignored; only the containers are compared.
            return Equals(ValueContainer, pv.ValueContainer);
        }

        /// <summary>
        /// Равенство значений и качества
        /// </summary>
        /// <param name="pv"></param>
        /// <returns></returns>
        public bool ValueQualityEquals(PropertyValue pv)
        {
            if (pv == null)
            {
                return false;
            }

            // ValueContainer is never null after construction, so calling Equals on it directly
            // cannot throw here.
            return ValueContainer.Equals(pv.ValueContainer) && Quality == pv.Quality;
        }

        /// <summary>
        /// Равенство значений и времени создания
        /// </summary>
        /// <param name="pv"></param>
        /// <returns></returns>
        public bool ValueCreationTimeEquals(PropertyValue pv)
        {
            if (pv == null)
            {
                return false;
            }

            return ValueContainer.Equals(pv.ValueContainer) && CreationTime == pv.CreationTime;
        }

        public bool CreationTimeEquals(PropertyValue pv)
        {
            if (pv == null)
            {
                return false;
            }

            return CreationTime == pv.CreationTime;
        }

        /// <summary>
        /// Возвращает хэш-код для данного значения
        /// </summary>
        /// <returns>
        /// Хэш-код для текущего объекта <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Built only from fields that FullEquals also compares, so equal values always hash
            // alike. Multiplication binds before XOR: (PropertyId hash * 397) ^ UpdateTime hash.
            return PropertyId.GetHashCode()*397 ^ UpdateTime.GetHashCode();
        }

        #endregion

        #region IFullCloneable members, INonNullable members

        /// <summary>
        /// ICloneable.Clone
        /// </summary>
        public object Clone()
        {
            return ClonePropertyValue();
        }

        /// <summary>
        /// Полное клонирование объекта 
        /// </summary>
        /// <returns>Копия объекта</returns>
        public PropertyValue ClonePropertyValue()
        {
            // Goes through the constructor rather than Create, so the times and quality are kept
            // instead of being reset to defaults.
            return new PropertyValue(PropertyId, ValueContainer.CreateCopy(false), CreationTime, Quality, UpdateTime, UserId);
        }

        #endregion

        #region Overrides of Object

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // The text comes from the container alone; id, quality and times are not shown.
            return ValueContainer.ToString();
        }

        #endregion

        #region members from IHasDataType

        /// <summary>
        /// Тип
        /// </summary>
        public EDataType DataType { get; private set; }

        #endregion
    }
}
